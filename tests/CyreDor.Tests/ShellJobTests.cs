using CyreDor.Application.ViewModels;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CyreDor.Tests;

[Collection("AppData")]
public sealed class ShellJobTests(AppDataFolder appData)
{
    private static ShellViewModel BuildShell()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(CyreDorDataPaths.DatabaseConnectionString).Options;
        var context = new AppDbContext(options);
        context.Database.EnsureCreated();
        var repository = new StudentRepository(context);
        return new ShellViewModel(new MainViewModel(repository), repository);
    }

    [Fact]
    public void About_opens_before_Input_Data_is_complete_and_pages_the_release_history()
    {
        var shell = BuildShell();

        shell.ShowAboutCommand.Execute(null);

        var about = Assert.IsType<AboutViewModel>(shell.CurrentView);
        Assert.True(shell.IsAboutSelected);
        Assert.Equal(["1.0.0"], about.PagedReleases.Select(release => release.Version));
        Assert.Equal(("Page 1 of 1", false), (about.PageStatusText, about.NextPageCommand.CanExecute(null)));
    }
}
