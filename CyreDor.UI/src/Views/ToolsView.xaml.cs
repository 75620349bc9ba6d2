/*
 * Code-behind for a WPF tools page. On load it animates the header and the visible tool cards, and
 * it replays the card animation when a view-model property change alters which cards are visible.
 * While the page is loaded, it refreshes referral credits on a 15-second DispatcherTimer. It opens
 * each classroom tool as a modal dialog, most of them behind a premium-access check, and it
 * handles download, credit-unlock, payment and install-QR actions. The intro hook is attached in
 * OnToolsIntroLoaded and detached in OnToolsIntroUnloaded, and _toolsRefreshQueued folds a burst
 * of property changes into one dispatcher callback. isRefreshingCredits makes a tick, load or
 * data-context change that arrives while a credit refresh is awaiting return without starting a
 * second one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using CyreDor.Application.ViewModels;
using CyreDor.Application.Services;

namespace CyreDor.UI.Views;

public partial class ToolsView : UserControl
{
    /// <summary>
    /// Period of referralCreditRefreshTimer, so credits are fetched again every 15 seconds while
    /// the timer runs.
    /// </summary>
    private static readonly TimeSpan ReferralCreditRefreshInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The view model currently subscribed for PropertyChanged, kept so its handler can be removed
    /// when the DataContext changes or the page unloads.
    /// </summary>
    private INotifyPropertyChanged? _toolsIntroViewModel;
    /// <summary>
    /// True while a dispatcher callback is pending. Further property changes before it runs are
    /// dropped, so a burst of changes causes one visibility check.
    /// </summary>
    private bool _toolsRefreshQueued;
    /// <summary>
    /// Records whether the intro DataContextChanged handler is attached, so repeated Loaded events
    /// do not add it twice.
    /// </summary>
    private bool _toolsIntroHooked;
    private readonly DispatcherTimer referralCreditRefreshTimer;
    /// <summary>
    /// The cards last animated. The current visible set is compared against this list to decide
    /// whether a refresh animation is needed.
    /// </summary>
    private List<UIElement> _toolsShownCards = [];
    /// <summary>
    /// Guard against overlapping credit refreshes. Only the UI thread reads and writes it, because
    /// every caller is a dispatcher event.
    /// </summary>
    private bool isRefreshingCredits;

    private void OnToolsIntroLoaded(object sender, RoutedEventArgs e)
    {
        // With animations disabled, nothing is subscribed, so later property changes also never
        // trigger card animations.
        if (!PageIntroAnimation.IsEnabled)
        {
            return;
        }

        if (!_toolsIntroHooked)
        {
            _toolsIntroHooked = true;
            DataContextChanged += OnToolsIntroDataContextChanged;
        }

        // Subscribes to the current DataContext right away, because DataContextChanged only
        // reports later changes.
        HookToolsIntroViewModel(DataContext as INotifyPropertyChanged);
        PageIntroAnimation.PlayHeader(ToolsHeader, ToolsHeaderIcon, ToolsToolbar);
        // true selects the intro timings and also records the animated cards in _toolsShownCards.
        PlayToolsCards(true);
    }

    private void OnToolsIntroUnloaded(object sender, RoutedEventArgs e)
    {
        if (_toolsIntroHooked)
        {
            _toolsIntroHooked = false;
            DataContextChanged -= OnToolsIntroDataContextChanged;
        }

        // Passing null detaches the handler, so property changes no longer schedule work for this
        // page.
        HookToolsIntroViewModel(null);
        // A callback that is already queued still runs, but it clears the flag itself and exits
        // because IsLoaded is false.
        _toolsRefreshQueued = false;
    }

    private void OnToolsIntroDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        HookToolsIntroViewModel(e.NewValue as INotifyPropertyChanged);
    }

    private void HookToolsIntroViewModel(INotifyPropertyChanged? viewModel)
    {
        // The same instance, including null and null, means the subscription is already correct,
        // so the handler is not added twice.
        if (ReferenceEquals(_toolsIntroViewModel, viewModel))
        {
            return;
        }

        if (_toolsIntroViewModel is not null)
        {
            _toolsIntroViewModel.PropertyChanged -= OnToolsIntroViewModelPropertyChanged;
        }

        _toolsIntroViewModel = viewModel;

        if (_toolsIntroViewModel is not null)
        {
            _toolsIntroViewModel.PropertyChanged += OnToolsIntroViewModelPropertyChanged;
        }
    }

    private void OnToolsIntroViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_toolsRefreshQueued)
        {
            return;
        }

        _toolsRefreshQueued = true;
        // Deferred to the dispatcher instead of running inline, so the visible cards are read
        // after the current change has been processed, not in the middle of the PropertyChanged
        // call.
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            // The flag is cleared first, so a change that arrives after this point can queue
            // another check.
            _toolsRefreshQueued = false;
            if (!IsLoaded || !PageIntroAnimation.IsEnabled)
            {
                return;
            }

            var nextCards = GetToolsVisibleCards();
            // Compares by reference and in order. If the same three cards appear in the same
            // order, nothing is replayed; if one card becomes collapsed, the list differs and the
            // refresh animation runs.
            if (nextCards.SequenceEqual(_toolsShownCards))
            {
                return;
            }

            // false selects the refresh timings: no initial delay, with the Refresh stagger and
            // duration values.
            PlayToolsCards(false);
        });
    }

    private List<UIElement> GetToolsVisibleCards()
    {
        // The grid panel wins when it is visible. Otherwise the list panel is used, and if that
        // panel is also not visible, nothing is animated.
        var activePanel = ToolsGridPanel.Visibility == Visibility.Visible ? (Panel)ToolsGridPanel : ToolsListPanel;
        if (activePanel.Visibility != Visibility.Visible)
        {
            return [];
        }

        // Only direct children whose own Visibility is Visible count; hidden or collapsed cards
        // are left out.
        return activePanel.Children
            .OfType<UIElement>()
            .Where(card => card.Visibility == Visibility.Visible)
            .ToList();
    }

    private void PlayToolsCards(bool intro)
    {
        // Stored before playing, so later property changes compare against exactly the set that
        // was animated.
        _toolsShownCards = GetToolsVisibleCards();
        if (intro)
        {
            PageIntroAnimation.PlayCards(
                _toolsShownCards,
                PageIntroAnimation.CardsDelay,
                PageIntroAnimation.CardStagger,
                PageIntroAnimation.CardMaxStagger,
                PageIntroAnimation.CardDuration,
                18);
            return;
        }

        PageIntroAnimation.PlayCards(
            _toolsShownCards,
            TimeSpan.Zero,
            PageIntroAnimation.RefreshStagger,
            PageIntroAnimation.RefreshMaxStagger,
            PageIntroAnimation.RefreshDuration,
            10);
    }

    public ToolsView()
    {
        InitializeComponent();
        // The timer is created here but started only in OnLoaded. A DispatcherTimer ticks on the
        // UI thread, which keeps the refresh flag on one thread.
        referralCreditRefreshTimer = new DispatcherTimer
        {
            Interval = ReferralCreditRefreshInterval
        };
        referralCreditRefreshTimer.Tick += OnReferralCreditRefreshTick;
        // This handler is separate from the intro DataContextChanged hook and refreshes credits
        // rather than animations.
        DataContextChanged += OnDataContextChanged;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartReferralCreditAutoRefresh();
        // Refreshes right away instead of waiting for the first 15-second tick.
        await RefreshReferralCreditsAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopReferralCreditAutoRefresh();
    }

    private async void OnReferralCreditRefreshTick(object? sender, EventArgs e)
    {
        await RefreshReferralCreditsAsync();
    }

    private async void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Changes before load are ignored, because OnLoaded refreshes anyway.
        if (IsLoaded)
        {
            await RefreshReferralCreditsAsync();
        }
    }

    private void StartReferralCreditAutoRefresh()
    {
        // Starts the timer only when it is not already running.
        if (!referralCreditRefreshTimer.IsEnabled)
        {
            referralCreditRefreshTimer.Start();
        }
    }

    private void StopReferralCreditAutoRefresh()
    {
        if (referralCreditRefreshTimer.IsEnabled)
        {
            referralCreditRefreshTimer.Stop();
        }
    }

    private async Task RefreshReferralCreditsAsync()
    {
        // For example, a tick that fires while OnLoaded's refresh is still awaiting returns here
        // at once. A DataContext other than ToolsViewModel also skips the refresh.
        if (isRefreshingCredits || DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        try
        {
            isRefreshingCredits = true;
            await viewModel.RefreshReferralCreditsAsync();
        }
        finally
        {
            // Cleared in finally even if the view model throws, so later ticks are not blocked.
            // The exception still reaches the async void caller.
            isRefreshingCredits = false;
        }
    }

    private void OnCopyReferralLinkClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        // Copies the full share script, not the bare ReferralLink.
        Clipboard.SetText(viewModel.ReferralShareScript);
        AppMessageBox.Show(
            "Your referral message was copied. It includes your link and the short instructions for earning credits.",
            "Referral Script Copied",
            MessageBoxImage.Information);
    }

    private void OnOpenReferralWebsiteClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ToolsViewModel viewModel)
        {
            OpenUrl(viewModel.ReferralLink);
        }
    }

    private void OnOpenRandomPickerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        // Class options are fetched fresh on each click, and an empty list stops before any dialog
        // opens.
        var classOptions = viewModel.GetRandomPickerClassOptions();
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please upload or add student names first, then open the random picker again.", "No Students Found", MessageBoxImage.Warning);
            return;
        }

        // Owner keeps the modal dialog tied to the hosting window. ShowDialog blocks this handler
        // until the dialog closes.
        var window = new StudentRandomPickerWindow(classOptions, viewModel.GetTeacherProgramDefaultClassName())
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenGroupMakerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        var classOptions = viewModel.GetRandomPickerClassOptions();
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please upload or add student names first, then open the group maker again.", "No Students Found", MessageBoxImage.Warning);
            return;
        }

        var window = new StudentGroupMakerWindow(classOptions)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenPointSystemClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        var classOptions = viewModel.GetRandomPickerClassOptions();
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please upload or add student names first, then open the point system again.", "No Students Found", MessageBoxImage.Warning);
            return;
        }

        var window = new ClassPointSystemWindow(classOptions, viewModel.GetTeacherProgramDefaultClassName())
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenOralRecitationClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        // Unlike most tools, this one opens even with no ToolsViewModel or no classes, passing an
        // empty array and a null default class name.
        var viewModel = DataContext as ToolsViewModel;

        var window = new OralRecitationWindow(
            viewModel?.GetRandomPickerClassOptions() ?? Array.Empty<RandomPickerClassOption>(),
            viewModel?.GetTeacherProgramDefaultClassName())
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenBingoClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        var classOptions = viewModel.GetRandomPickerClassOptions();
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please add a class roster first.", "No Classes Found", MessageBoxImage.Warning);
            return;
        }

        var window = new BingoGameWindow(classOptions, viewModel.GetTeacherProgramDefaultClassName())
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenTreasureHuntingClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        // The class list is passed without an emptiness check, so the window may receive zero
        // classes.
        var window = new TreasureHuntingWindow(
            viewModel.GetRandomPickerClassOptions(),
            viewModel.GetTeacherProgramDefaultClassName())
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenQuizBeeClick(object sender, RoutedEventArgs e)
    {
        // The only tool dialog in this view opened without EnsurePremiumToolAccess.
        var qb = new QuizBeeWindow() { Owner = Window.GetWindow(this) };
        qb.ShowDialog();
    }

    private void OnOpenQuizMakerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        var qm = new QuizMakerWindow() { Owner = Window.GetWindow(this) };
        qm.ShowDialog();
    }

    private void OnOpenSeatPlanMakerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        if (DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        // The seat plan uses GetSeatPlanClassOptions rather than the random-picker class list that
        // the other tools share.
        var classOptions = viewModel.GetSeatPlanClassOptions();
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please upload or add advisory class student names first, then open the seat plan maker again.", "No Advisory Students Found", MessageBoxImage.Warning);
            return;
        }

        var window = new StudentSeatPlanWindow(classOptions)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenPowerPointPresentationClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        var viewModel = DataContext as ToolsViewModel;
        // The method group is handed to the window so it can ask for the default class name again
        // later. It is also invoked once now for the initial value, and it is null when there is
        // no view model.
        Func<string>? defaultClassNameProvider = viewModel is null ? null : viewModel.GetTeacherProgramDefaultClassName;
        var window = new PowerPointPresentationWindow(
            viewModel?.GetRandomPickerClassOptions() ?? Array.Empty<RandomPickerClassOption>(),
            defaultClassNameProvider?.Invoke(),
            defaultClassNameProvider)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private void OnOpenCertificateMakerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        // The certificate maker opens only for a non-admin user whose online activation is active.
        if (LoginSecurityService.IsCurrentUserAdmin)
        {
            return;
        }

        if (!OnlineActivationService.IsActivated)
        {
            return;
        }

        var window = Window.GetWindow(this);
        // Profile data comes from the host window's ShellViewModel when there is one; otherwise
        // null is passed along with a possibly null ToolsViewModel.
        var profileViewModel = (window?.DataContext as ShellViewModel)?.InputDataPopupViewModel;
        var certificateWindow = new CertificateMakerWindow(DataContext as ToolsViewModel, profileViewModel)
        {
            Owner = window
        };
        certificateWindow.ShowDialog();
    }

    private void OnOpenTimerClick(object sender, RoutedEventArgs e)
    {
        if (!EnsurePremiumToolAccess())
        {
            return;
        }

        var timerWindow = new ClassroomTimerWindow
        {
            Owner = Window.GetWindow(this)
        };
        timerWindow.ShowDialog();
    }

    private bool EnsurePremiumToolAccess()
    {
        // Admins and activated accounts pass without any prompt.
        if (LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated)
        {
            return true;
        }

        if (Window.GetWindow(this)?.DataContext is ShellViewModel shellViewModel)
        {
            // Runs the shell's premium-account command and refreshes its account status. The
            // result is the activation state read right after those calls.
            shellViewModel.ShowPremiumAccountCommand.Execute(null);
            shellViewModel.RefreshAccountStatus();
            return OnlineActivationService.IsActivated;
        }

        // Fallback when the host window has no ShellViewModel: the premium window is shown
        // modally, and activation is checked after it closes.
        var premiumAccountWindow = new PremiumAccountWindow
        {
            Owner = Window.GetWindow(this)
        };

        premiumAccountWindow.ShowDialog();
        return OnlineActivationService.IsActivated;
    }

    private void OnDownloadToolClick(object sender, RoutedEventArgs e)
    {
        // The download button carries its card in DataContext, and a blank DownloadUrl does
        // nothing.
        if (sender is not Button { DataContext: ToolDownloadCard card } || string.IsNullOrWhiteSpace(card.DownloadUrl))
        {
            return;
        }

        // Cards flagged ShowQrOnDownload show the QR overlay instead of launching the link.
        if (card.ShowQrOnDownload)
        {
            OpenInstallQrPopup(card);
            return;
        }

        OpenUrl(card.DownloadUrl);
    }

    private void OnCloseInstallQrPopupClick(object sender, RoutedEventArgs e)
    {
        MobileInstallQrOverlay.Visibility = Visibility.Collapsed;
    }

    private async void OnUnlockWithCreditsClick(object sender, RoutedEventArgs e)
    {
        // The unlock and pay buttons carry their card in Tag, not DataContext.
        if (sender is not Button button ||
            button.Tag is not ToolDownloadCard card ||
            DataContext is not ToolsViewModel viewModel)
        {
            return;
        }

        // The button is disabled during the await to block repeated clicks and re-enabled in
        // finally even if the unlock throws.
        button.IsEnabled = false;
        try
        {
            var (success, message) = await viewModel.TryUnlockWithCreditsAsync(card);
            // The title and icon follow only the success flag, so every failure is titled "Not
            // Enough Credits" whatever the message says.
            AppMessageBox.Show(
                message,
                success ? "Tool Unlocked" : "Not Enough Credits",
                success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void OnPayToUnlockClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ToolDownloadCard card } || string.IsNullOrWhiteSpace(card.PaymentUrl))
        {
            return;
        }

        OpenUrl(card.PaymentUrl);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute = true hands the URL to the OS default handler; without it, .NET
            // would try to run the string as an executable. Any failure shows one generic warning.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            AppMessageBox.Show(
                "CyreDor could not open the download link. Please check your internet connection and try again.",
                "Unable To Open Link",
                MessageBoxImage.Warning);
        }
    }

    private void OpenInstallQrPopup(ToolDownloadCard card)
    {
        MobileInstallQrHeaderText.Text = card.Title;
        // Uses InstallWebsiteUrl when DownloadUrl is blank.
        var qrUrl = string.IsNullOrWhiteSpace(card.DownloadUrl) ? card.InstallWebsiteUrl : card.DownloadUrl;
        MobileInstallQrImage.Source = LoadMobileInstallQrSource(qrUrl);
        MobileInstallQrOverlay.Visibility = Visibility.Visible;
    }

    private static ImageSource LoadMobileInstallQrSource(string installUrl)
    {
        try
        {
            // A blank URL skips generation and returns the placeholder, just as a generator
            // exception does.
            if (!string.IsNullOrWhiteSpace(installUrl))
            {
                using var generator = new QRCodeGenerator();
                // ECC level Q is the QR error-correction level that tolerates about a quarter of
                // the code being damaged.
                using var data = generator.CreateQrCode(installUrl, QRCodeGenerator.ECCLevel.Q);
                var code = new PngByteQRCode(data);
                // 20 pixels per module, with the quiet-zone border included in the PNG.
                return CreateBitmapSource(code.GetGraphic(20, drawQuietZones: true));
            }
        }
        catch
        {
            // Fall through to a generated placeholder.
        }

        return CreateQrPlaceholderSource();
    }

    private static ImageSource CreateBitmapSource(byte[] bytes)
    {
        // BitmapCacheOption.OnLoad decodes the whole stream during EndInit, so disposing the
        // stream when the method returns is fine. Freeze makes the image immutable and usable from
        // other threads.
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Draws a 360 by 360 card with three finder-style squares and two lines of text, then renders
    /// it to a bitmap.
    /// </summary>
    private static ImageSource CreateQrPlaceholderSource()
    {
        const double size = 360;
        var drawingVisual = new DrawingVisual();
        using (var context = drawingVisual.RenderOpen())
        {
            var background = new SolidColorBrush(Color.FromRgb(238, 250, 252));
            var border = new SolidColorBrush(Color.FromRgb(169, 225, 233));
            var qrBrush = new SolidColorBrush(Color.FromRgb(25, 118, 134));
            background.Freeze();
            border.Freeze();
            qrBrush.Freeze();

            context.DrawRoundedRectangle(
                background,
                new Pen(border, 2),
                new Rect(1, 1, size - 2, size - 2),
                24,
                24);

            // Each finder is 60 wide. Starting at 45 and 255 leaves a 45-pixel margin on every
            // side: 255 + 60 = 315, and 360 - 315 = 45.
            DrawFinder(context, 45, 45, qrBrush);
            DrawFinder(context, 255, 45, qrBrush);
            DrawFinder(context, 45, 255, qrBrush);

            var label = new FormattedText(
                "QR code unavailable",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(App.InterFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                24,
                qrBrush,
                1.0);
            // Centered horizontally: x = (360 - label width) / 2.
            context.DrawText(label, new Point((size - label.Width) / 2, 140));

            var detail = new FormattedText(
                "Could not generate the install QR code.\nPlease try again.",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(App.InterFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                15,
                qrBrush,
                1.0)
            {
                MaxTextWidth = 280,
                TextAlignment = TextAlignment.Center
            };
            // x = 40 with MaxTextWidth 280 leaves 40 on each side of 360, and the text is centered
            // inside that 280-wide box.
            context.DrawText(detail, new Point(40, 180));
        }

        // At 96 DPI, one device-independent unit equals one pixel, so the bitmap is 360 by 360
        // pixels.
        var bitmap = new RenderTargetBitmap((int)size, (int)size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawingVisual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawFinder(DrawingContext context, double x, double y, Brush brush)
    {
        // A 60 by 60 outline drawn with a 5-unit pen. The filled 20 by 20 square inset by 20 sits
        // in its middle, because 20 + 20 + 20 = 60.
        context.DrawRectangle(null, new Pen(brush, 5), new Rect(x, y, 60, 60));
        context.DrawRectangle(brush, null, new Rect(x + 20, y + 20, 20, 20));
    }
}
