/*
 * Runs the activation, licence admin, external sync and reseller services against a stub web
 * server in the same process. The collection fixture starts the server once, moves the user's
 * config folder into a temp home, and writes activation-config.json before each test. Each test
 * rewrites the config it needs, so state from an earlier test does not carry over through the
 * config.
 */
using System.Text.Json;
using CyreDor.Application.Services;
using CyreDor.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port and points %AppData% (HOME/.config on
/// Linux) at a temporary folder, where the tests write activation-config.json.
/// </summary>
public sealed class OnlineServicesFixture : IAsyncLifetime
{
    /// <summary>
    /// Secret the stub server is started with; the configs below send it unless a test passes
    /// another.
    /// </summary>
    public const string SyncSecret = "test-sync-secret";

    /// <summary>
    /// Temp folder that stands in for the user's home; it is deleted when the fixture is disposed.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cyredor-home-").FullName;
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // GetFolderPath gives an empty path (the working folder) while .config does not exist.
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        // HOME is set and XDG_CONFIG_HOME cleared so that, on Linux, ApplicationData resolves
        // under the temp home's .config.
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Port 0 lets the OS choose a free port, and the sync secret is passed as a configuration
        // argument.
        _app = StubServerApp.Build(["--urls", "http://127.0.0.1:0", $"--SyncServer:Secret={SyncSecret}"]);
        await _app.StartAsync();
        // The port is only known once the server has started, so the base URL is read from the
        // bound addresses.
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>
    /// Writes the user's activation-config.json with the given keys; the rest stay unset.
    /// </summary>
    public void WriteConfig(Dictionary<string, string> keys)
    {
        // Resolves under the temp home because of the environment variables set in
        // InitializeAsync.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "activation-config.json"), JsonSerializer.Serialize(keys));
    }

    /// <summary>
    /// The server is stopped before it is disposed, then the temp home is deleted with everything
    /// the tests wrote.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        Directory.Delete(_home, recursive: true);
    }
}

/// <summary>
/// Every class in the "Online services" collection shares one fixture, so there is one server and
/// one home.
/// </summary>
[CollectionDefinition("Online services")]
public sealed class OnlineServicesCollection : ICollectionFixture<OnlineServicesFixture>;

[Collection("Online services")]
public sealed class OnlineServicesTests(OnlineServicesFixture stub)
{
    /// <summary>
    /// Points every endpoint at the stub under its fixed paths; the secret can be overridden to
    /// test refusal.
    /// </summary>
    private Dictionary<string, string> FullConfig(string syncSecret = OnlineServicesFixture.SyncSecret) => new()
    {
        ["EndpointUrl"] = stub.BaseUrl + StubServerApp.ActivationPath,
        ["AdminApiKey"] = "stub-admin-key",
        ["PaymentProofEndpointUrl"] = stub.BaseUrl + StubServerApp.PaymentProofPath,
        ["PremiumPaymentVerifyEndpointUrl"] = stub.BaseUrl + StubServerApp.PremiumPaymentPath,
        ["ExternalSyncEndpointUrl"] = stub.BaseUrl + StubServerApp.SyncPath,
        ["ExternalSyncSecret"] = syncSecret
    };

    [Fact]
    public async Task Activation_with_a_code_is_refused_and_the_program_stays_unactivated()
    {
        stub.WriteConfig(FullConfig());

        // The stub refuses activation codes, so the result carries its message and no user.
        var result = await OnlineActivationService.ActivateAsync("ABCD-1234-EFGH");

        Assert.False(result.IsSuccess);
        Assert.Contains("stand-in licence server", result.Message);
        Assert.Null(result.RegisteredUser);
        Assert.False(OnlineActivationService.IsActivated);
        // Status still reports the program as configured, because the endpoint is set, but not
        // activated.
        var status = OnlineActivationService.GetStatus();
        Assert.True(status.IsConfigured);
        Assert.False(status.IsActivated);
    }

    [Fact]
    public async Task An_unpaid_checkout_does_not_activate()
    {
        stub.WriteConfig(FullConfig());

        var checkout = await OnlineActivationService.CreatePremiumCheckoutSessionAsync();
        // Verifying a session that was created but never paid must fail.
        var verify = await OnlineActivationService.VerifyPremiumCheckoutSessionAsync(checkout.CheckoutSessionId);

        Assert.True(checkout.IsSuccess);
        Assert.False(verify.IsSuccess);
        Assert.Contains("unpaid", verify.Message);
        Assert.False(OnlineActivationService.IsActivated);
    }

    [Fact]
    public async Task Licence_admin_requests_get_the_licence_server_refusal()
    {
        stub.WriteConfig(FullConfig());

        // The config has no admin URL key, yet the status reports an admin endpoint ending in the
        // stub's admin path.
        var status = LicenseAdminService.GetStatus();
        var licenses = await LicenseAdminService.ListLicensesAsync();
        var messages = await LicenseAdminService.ListUserMessagesAsync("ABCD", "teacher", "t@example.com", "message");

        Assert.True(status.IsConfigured);
        Assert.EndsWith(StubServerApp.AdminPath, status.AdminEndpointUrl);
        Assert.False(licenses.IsSuccess);
        Assert.Contains("stand-in licence server", licenses.Message);
        Assert.Empty(licenses.Licenses);
        Assert.False(messages.IsSuccess);
    }

    [Fact]
    public async Task A_subject_teachers_push_reaches_the_advisers_pull_for_that_link_code()
    {
        stub.WriteConfig(FullConfig());
        // Two records are pushed under different link codes, and only one is pulled back.
        var push = await ExternalSyncService.SyncSubjectTeacherRecordToAdviserAsync(new ExternalSubjectTeacherRecordToAdviserSyncPayload
        {
            Teacher = new ExternalSyncTeacher { Username = "subject.teacher", Name = "Ana Cruz" },
            Records =
            [
                new ExternalSubjectTeacherRecordToAdviserRecord
                {
                    // The pull below asks for "link-7a" in lower case and still gets this record.
                    LinkCode = "LINK-7A",
                    RecordKey = "math-7a",
                    Subject = "Mathematics",
                    Students = [new ExternalSubjectTeacherRecordStudent { LastName = "Santos", FinalGrade = 91, Q1 = [90, null, 85] }]
                },
                new ExternalSubjectTeacherRecordToAdviserRecord { LinkCode = "LINK-8B", RecordKey = "math-8b", Subject = "Mathematics" }
            ]
        });

        var pull = await ExternalSyncService.PullSubjectTeacherRecordsForAdviserAsync(new ExternalSubjectTeacherRecordPullRequest
        {
            AdvisoryClassCode = "7-A",
            LinkCodes = ["link-7a"]
        });

        Assert.True(push.IsSuccess);
        Assert.Equal(2, push.SyncedCount);
        Assert.True(pull.IsSuccess);
        var record = Assert.Single(pull.Records);
        Assert.Equal("math-7a", record.RecordKey);
        // The blank middle quarter score survives the push and pull as null.
        Assert.Equal([90, null, 85], Assert.Single(record.Students).Q1);
    }

    [Fact]
    public async Task A_wrong_sync_secret_is_refused()
    {
        // Everything is configured except the secret, which the stub rejects with its own message.
        stub.WriteConfig(FullConfig(syncSecret: "not-the-secret"));

        var result = await ExternalSyncService.SyncAsync(new ExternalOfficialListSyncPayload
        {
            Teacher = new ExternalSyncTeacher { Username = "adviser" },
            Students = [new ExternalSyncStudent { LastName = "Reyes" }]
        });

        Assert.False(result.IsSuccess);
        Assert.Equal("The sync secret is not valid.", result.Message);
    }

    [Fact]
    public async Task Sync_status_follows_the_config_and_an_unconfigured_sync_sends_nothing()
    {
        // Only the endpoint is configured, so sync is not configured without the secret.
        stub.WriteConfig(new() { ["ExternalSyncEndpointUrl"] = stub.BaseUrl + StubServerApp.SyncPath });

        var status = ExternalSyncService.GetStatus();
        // The call fails with a message that names the missing ExternalSyncSecret key.
        var result = await ExternalSyncService.SyncCyreDorEventsAsync(new ExternalCyreDorEventsPayload());

        Assert.True(status.HasEndpoint);
        Assert.False(status.HasSecret);
        Assert.False(status.IsConfigured);
        Assert.Equal(stub.BaseUrl + StubServerApp.SyncPath, status.EndpointUrl);
        Assert.False(result.IsSuccess);
        Assert.Contains("ExternalSyncSecret", result.Message);
    }

    [Fact]
    public async Task Accepted_reseller_rules_are_kept_on_this_computer_and_sent_online_once()
    {
        stub.WriteConfig(FullConfig());
        // The default login password must verify before the reseller rules can be accepted.
        Assert.True(LoginSecurityService.VerifyPassword(LoginSecurityService.Username, "cyredor"));
        Assert.False(ResellerRegistrationService.HasAcceptedCurrentRules());

        var accepted = await ResellerRegistrationService.AcceptCurrentRulesAsync();
        // A second sync after acceptance is reported as already saved online.
        var again = await ResellerRegistrationService.TrySyncCurrentUserAcceptanceAsync();

        Assert.Equal((true, "Reseller registration saved."), (accepted.IsSuccess, accepted.Message));
        Assert.True(ResellerRegistrationService.HasAcceptedCurrentRules());
        Assert.Equal("Reseller registration is already saved online.", again.Message);
    }
}
