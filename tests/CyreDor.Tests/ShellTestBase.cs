using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Repositories;
using CyreDor.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Gives each test a fresh %AppData% (HOME/.config) with a signed-in teacher, and builds the shell
/// on its SQLite database as App does. HOME is put back afterwards for the classes that follow.
/// </summary>
public abstract class ShellTestBase : IDisposable
{
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _home = Directory.CreateTempSubdirectory("cyredor-shell-").FullName;

    protected ShellTestBase()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        System.Windows.MessageBox.Answer = System.Windows.MessageBoxResult.OK;
        System.Windows.MessageBox.Shown.Clear();
        Microsoft.Win32.CommonDialog.Answer = null;
    }

    protected static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    protected static void SignInTeacher() =>
        LoginSecurityService.CreateFirstRunUser("Ana", "Reyes", "", "ana@example.com", "anareyes", "secret1", "secret1");

    /// <summary>The Input Data a teacher saved: an adviser of Grade 7 - Rose with three subjects and a Math class.</summary>
    protected static void WriteCompleteInputData()
    {
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(Path.Combine(AppDataFolder, "input-data.json"), JsonSerializer.Serialize(new
        {
            Nickname = "Teacher Ana", Region = "NCR", Division = "Manila", District = "District 1", City = "Manila",
            SchoolName = "Rizal High School", SchoolId = "301234", SchoolPrincipalName = "Jose Cruz", SchoolYear = "2026-2027",
            SelectedEducationSystem = "Four-quarter Structure", SelectedEducationLevel = "Junior High School (Gr. 7-10)",
            SelectedTeacherStatus = "Adviser", SchoolLogoPath = "logo.png", AdviserGradeLevel = "7", AdviserSectionName = "Rose",
            AdviserSubjects = new[] { new { Name = "Math", TeacherName = "Ana Reyes" }, new { Name = "Science", TeacherName = "Ben Cruz" }, new { Name = "English", TeacherName = "Cara Lim" } },
            ClassRecordEntries = new[] { new { SubjectName = "Math", GradeLevel = "7", SectionName = "Rose" } }
        }));
    }

    /// <summary>Signs the teacher in with complete Input Data, stores the learners and builds the shell.</summary>
    protected static ShellViewModel BuildTeacherShell(params Student[] learners)
    {
        SignInTeacher();
        WriteCompleteInputData();
        return BuildShell(learners);
    }

    protected static ShellViewModel BuildShell(params Student[] learners)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(CyreDorDataPaths.DatabaseConnectionString).Options;
        var context = new AppDbContext(options);
        context.Database.EnsureCreated();
        var repository = new StudentRepository(context);
        foreach (var learner in learners)
        {
            repository.AddAsync(learner).GetAwaiter().GetResult();
        }

        return new ShellViewModel(new MainViewModel(repository), repository);
    }

    /// <summary>
    /// Runs a screen that a free account sees only behind the premium offer, and returns the screen
    /// the shell showed when it raised the offer.
    /// </summary>
    protected static T ShownBehindPremiumOffer<T>(ShellViewModel shell, System.Windows.Input.ICommand show)
    {
        object? shown = null;
        EventHandler onOffer = (_, _) => shown = shell.CurrentView;
        shell.PremiumAccountRequested += onOffer;
        show.Execute(null);
        shell.PremiumAccountRequested -= onOffer;
        Assert.IsType<AdvisersHubViewModel>(shell.CurrentView);
        return Assert.IsType<T>(shown);
    }

    /// <summary>Some message box or dialog shown during the test held this text.</summary>
    protected static void AssertShown(string text)
    {
        lock (System.Windows.MessageBox.Shown)
        {
            Assert.Contains(System.Windows.MessageBox.Shown, shown => shown.Contains(text));
        }
    }

    /// <summary>The file dialogs that follow answer OK and take this file of the test's home folder, whose path it returns.</summary>
    protected static string ChooseFile(string name)
    {
        var path = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, name);
        (Microsoft.Win32.CommonDialog.Answer, Microsoft.Win32.CommonDialog.ChosenFileName) = (true, path);
        return path;
    }

    protected static Student Learner(string name, bool isFemale = false) => new() { Name = name, IsFemale = isFemale };

    public void Dispose()
    {
        // The classes that follow write the built-in admin's files, as after AccountTests.
        LoginSecurityService.VerifyPassword(LoginSecurityService.Username, "cyredor");
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        try
        {
            Directory.Delete(_home, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// The stand-in server on a free loopback port, keeping the JSON body of every request it gets.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public List<JsonObject> Requests { get; } = [];

    public async Task InitializeAsync()
    {
        _app = StubServerApp.Build(["--urls", "http://127.0.0.1:0", $"--SyncServer:Secret={OnlineServicesFixture.SyncSecret}"]);
        _app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            context.Request.EnableBuffering();
            try
            {
                if (await JsonNode.ParseAsync(context.Request.Body) is JsonObject body)
                {
                    lock (Requests)
                    {
                        Requests.Add(body);
                    }
                }
            }
            catch (JsonException)
            {
            }

            context.Request.Body.Position = 0;
            await next(context);
        });
        await _app.StartAsync();
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>Points the current %AppData% activation-config.json at the stand-in and forgets earlier requests.</summary>
    public void Configure()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "activation-config.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["EndpointUrl"] = BaseUrl + StubServerApp.ActivationPath,
            ["AdminApiKey"] = "stub-admin-key",
            ["ExternalSyncEndpointUrl"] = BaseUrl + StubServerApp.SyncPath,
            ["ExternalSyncSecret"] = OnlineServicesFixture.SyncSecret
        }));
        lock (Requests)
        {
            Requests.Clear();
        }
    }

    /// <summary>The requests sent so far whose action or syncType is the given one.</summary>
    public List<JsonObject> Sent(string kind)
    {
        lock (Requests)
        {
            return Requests.Where(body => (string?)(body["action"] ?? body["syncType"]) == kind).ToList();
        }
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}

[CollectionDefinition("Stub server")]
public sealed class StubServerCollection : ICollectionFixture<StubServerFixture>;
