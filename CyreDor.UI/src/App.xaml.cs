/*
 * Starts the desktop app and holds its app-wide UI state: the shell view model, the optional Syncy
 * overlay window and the current theme. OnStartup builds one database context and one
 * StudentRepository shared by MainViewModel and ShellViewModel, then wires the shell's events to
 * dialogs owned by the shell window. ApplyTheme swaps the merged theme dictionary whenever
 * MainViewModel reports a theme change. UpdateSyncyOverlay keeps at most one overlay open,
 * following the per-user Syncy visibility setting.
 */
using System.Windows;
using System.Windows.Media;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;

namespace CyreDor.UI;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// CurrentThemeMode only ever takes these two values; ApplyTheme maps any other input, null
    /// included, to Light Mode.
    /// </summary>
    private const string LightThemeMode = "Light Mode";
    private const string DarkThemeMode = "Dark Mode";

    private ShellViewModel? _shell;
    /// <summary>
    /// The field is null while no overlay is open; UpdateSyncyOverlay sets it, and the window's
    /// Closed handler clears it.
    /// </summary>
    private SyncyOverlayWindow? _syncyOverlay;

    public static FontFamily InterFontFamily { get; } =
        new(new Uri("pack://application:,,,/CyreDor.UI;component/"), "./Assets/Fonts/#Inter");

    public static string CurrentThemeMode { get; private set; } = LightThemeMode;

    /// <summary>
    /// The start runs in the order the services need: the splash and start counters, the
    /// activation offer while the licence is not active, the login, and only then the data and the
    /// per-user ViewModels, because MainViewModel and ShellViewModel read the signed-in user.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The splash is hidden before each dialog, and it is closed once the shell is shown or the
        // login is abandoned.
        var splash = new SplashWindow();
        splash.Show();
        DeveloperTipPromptService.RegisterFreshStart();
        if (!InstallerAccessNoticeService.HasAcknowledged())
        {
            AppMessageBox.Show(
                "CyreDor keeps your class data in your Windows user folder. Other Windows users on this computer do not see it.",
                "Welcome to CyreDor",
                MessageBoxImage.Information);
            InstallerAccessNoticeService.MarkAcknowledged();
        }

        // A licence activated in an earlier session counts only once the licence server confirms it.
        await OnlineActivationService.EnsureStoredActivationCheckedAsync();
        if (!OnlineActivationService.IsActivated)
        {
            splash.Hide();
            // Cancel and Admin Login both go on to the login; only IsActivated tells whether the
            // licence was activated.
            new ActivationWindow().ShowDialog();
        }

        if (!LoginSecurityService.TryAutomaticLogin())
        {
            splash.Hide();
            // Anything but true ends the app here, before the database is opened.
            if (new LoginWindow().ShowDialog() != true)
            {
                splash.Close();
                Shutdown();
                return;
            }
        }

        // One SQLite context serves the whole session. EnsureCreated creates the database and its
        // tables only when the database does not exist yet.
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite(CyreDorDataPaths.DatabaseConnectionString)
            .Options;
        var context = new AppDbContext(options);
        context.Database.EnsureCreated();
        var repository = new StudentRepository(context);
        var mainViewModel = new MainViewModel(repository);
        // The hook is set before the first ApplyTheme, and the selected theme is applied before
        // the shell window is built, so the window opens in that theme.
        mainViewModel.ThemeChanged = ApplyTheme;
        ApplyTheme(mainViewModel.SelectedThemeOption);
        _shell = new ShellViewModel(mainViewModel, repository);

        var shellWindow = new ShellWindow { DataContext = _shell };
        // Each handler captures shellWindow, so the dialogs it opens are owned by the shell.
        _shell.PremiumAccountRequested += (_, _) => OpenPremiumAccount(shellWindow);
        _shell.SendSupportRequested += (_, _) => new SupportWindow { Owner = shellWindow }.ShowDialog();
        _shell.InputDataSavedConfirmationClosed += (_, _) => OfferDeveloperTip();
        SyncySettingsService.VisibilityChanged += (_, _) => UpdateSyncyOverlay();

        MainWindow = shellWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        shellWindow.Show();
        splash.Close();
        // This call matches the overlay to the current setting once; later calls come from
        // VisibilityChanged.
        UpdateSyncyOverlay();
    }

    private void OpenPremiumAccount(Window owner)
    {
        var window = new PremiumAccountWindow { Owner = owner };
        window.PremiumActivated += (_, _) => _shell?.RefreshAccountStatus();
        window.ShowDialog();
    }

    private void OfferDeveloperTip()
    {
        // Nothing is offered before the shell exists, or when DeveloperTipPromptService says not
        // to.
        if (_shell is null || !DeveloperTipPromptService.ShouldShowAfterInputDataSaved())
        {
            return;
        }

        if (AppMessageBox.ShowChoice(
                "Your Input Data is saved. Would you like to send support to the CyreDor developer?",
                "Support CyreDor",
                "Send Support",
                "Not Now",
                MessageBoxImage.Information))
        {
            _shell.ShowSendSupportCommand.Execute(null);
        }
    }

    private void UpdateSyncyOverlay()
    {
        if (SyncySettingsService.IsVisibleForCurrentUser)
        {
            // An overlay that is already open is kept, so repeated visibility events never stack
            // windows.
            if (_syncyOverlay is not null)
            {
                return;
            }

            _syncyOverlay = new SyncyOverlayWindow();
            _syncyOverlay.ActivationRequested += (_, _) => MainWindow?.Activate();
            // Hiding clears the per-user setting instead of closing the window directly.
            _syncyOverlay.HideRequested += (_, _) => SyncySettingsService.SetIsVisibleForCurrentUser(false);
            // Clearing the field on any close lets a later call create a fresh overlay.
            _syncyOverlay.Closed += (_, _) => _syncyOverlay = null;
            _syncyOverlay.Show();
            return;
        }

        _syncyOverlay?.Close();
    }

    /// <summary>
    /// Swaps the app-level theme dictionary, so DynamicResource lookups follow the theme.
    /// </summary>
    private void ApplyTheme(string themeMode)
    {
        // Case is ignored: "dark mode" gives Dark Mode, while "Dark" gives Light Mode.
        CurrentThemeMode = string.Equals(themeMode, DarkThemeMode, StringComparison.OrdinalIgnoreCase) ? DarkThemeMode : LightThemeMode;
        var themeUri = new Uri(
            CurrentThemeMode == DarkThemeMode ? "/CyreDor.UI;component/Themes/AppTheme.Dark.xaml" : "/CyreDor.UI;component/Themes/AppTheme.Light.xaml",
            UriKind.Relative);
        var dictionaries = Resources.MergedDictionaries;
        // The theme dictionary is found by its Source path. Replacing it at the same index keeps
        // its place in merge order, where later dictionaries win on duplicate keys.
        var current = dictionaries.FirstOrDefault(dictionary => dictionary.Source?.OriginalString.Contains("/Themes/AppTheme.", StringComparison.Ordinal) == true);
        var replacement = new ResourceDictionary { Source = themeUri };
        if (current is null)
        {
            dictionaries.Add(replacement);
        }
        else
        {
            dictionaries[dictionaries.IndexOf(current)] = replacement;
        }
    }
}
