/*
 * Keeps mobile sign-in credentials for the learners in an advisory class and for their parents or
 * guardians, and pushes them to an external sync service. RefreshAccounts rebuilds the two row
 * collections from the main view model's roster, taking saved credentials from the per-user store
 * by a key built from gender and name tokens. The create commands fill in usernames, passwords and
 * PINs, then save and try an immediate sync. SaveAccounts and RefreshAccounts mark an automatic
 * sync as pending. A 20-second timer then resends only the payloads whose text signature differs
 * from the last one that synced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreDor.Application.ViewModels
{
    public sealed partial class AdvisoryMobileAccountsViewModel : ObservableObject
    {
        private const string PasswordAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Sets how often the timer checks for pending automatic syncs. Each tick does nothing
        /// unless the pending flag is set and no earlier sync is still running.
        /// </summary>
        private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);
        private readonly MainViewModel mainViewModel;
        private readonly CyreDor.Application.Services.AdvisoryMobileAccountStore store;
        private readonly DispatcherTimer externalAutoSyncTimer;
        /// <summary>
        /// Set by QueueAutomaticExternalSync and by successful manual syncs. Cleared only when a
        /// tick finds nothing left to send, or when every needed send succeeded and no change came
        /// in while it ran.
        /// </summary>
        private bool externalAutoSyncPending;
        /// <summary>
        /// Increases on every queued change. A tick records it before awaiting the service and
        /// compares afterwards, so a change made during the await keeps the sync pending.
        /// </summary>
        private long externalAutoSyncVersion;
        /// <summary>
        /// Guards against overlap: the async tick handler yields at each await, so a later tick
        /// could start before the earlier sync finishes.
        /// </summary>
        private bool externalAutoSyncInProgress;

        /// <summary>
        /// The generated property treats 1 as the parent/guardian tab and any other value as the
        /// learners tab.
        /// </summary>
        [ObservableProperty]
        private int selectedMobileLoginTabIndex;
        /// <summary>
        /// Holds the signature of the last payload the service accepted. A built signature always
        /// contains separator characters, so it never matches this initial value and the first
        /// eligible tick always sends.
        /// </summary>
        private string lastStudentExternalSyncSignature = string.Empty;
        private string lastParentExternalSyncSignature = string.Empty;

        public ObservableCollection<AdvisoryMobileAccountRow> Accounts { get; } = new();

        public ObservableCollection<AdvisoryParentMobileAccountRow> ParentAccounts { get; } = new();

        /// <summary>
        /// The store must be loaded before RefreshAccounts runs, because RefreshAccounts reads
        /// saved credentials from it. The first automatic sync check happens one interval after the
        /// timer starts.
        /// </summary>
        public AdvisoryMobileAccountsViewModel(MainViewModel mainViewModel)
        {
            this.mainViewModel = mainViewModel;
            store = CyreDor.Application.Services.AdvisoryMobileAccountStoreService.LoadForCurrentUser();
            externalAutoSyncTimer = new DispatcherTimer
            {
                Interval = ExternalAutoSyncInterval
            };
            externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;
            // Both subscriptions lead to RefreshAccounts, so roster edits and class changes
            // rebuild the rows and queue a sync.
            mainViewModel.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
            mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            RefreshAccounts();
            externalAutoSyncTimer.Start();
        }

        public string PageTitle => "Mobile Login Details";

        public string PageSubtitle => "Create CyreDor mobile login accounts for your advisory class.";

        /// <summary>
        /// Returns the main view model's subtitle with whitespace trimmed, or "Advisory Class" when
        /// the subtitle is null or blank. The result labels the copied text, the printed cards, the
        /// saved store and the sync payloads.
        /// </summary>
        public string ClassDisplayText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(mainViewModel.PageSubtitle))
                {
                    return mainViewModel.PageSubtitle.Trim();
                }

                return "Advisory Class";
            }
        }

        public int TotalStudentCount => Accounts.Count;

        /// <summary>
        /// A row counts as ready when its HasAccount is true. The create commands and sync checks
        /// also require HasAccount on every row.
        /// </summary>
        public int ReadyAccountCount => Accounts.Count(account => account.HasAccount);

        /// <summary>
        /// The clamp keeps the count at zero or above. MissingSummaryText reads 0 as "all ready"
        /// and uses the singular noun only for exactly 1.
        /// </summary>
        public int MissingAccountCount => Math.Max(0, TotalStudentCount - ReadyAccountCount);

        public string SummaryText => $"{ReadyAccountCount} of {TotalStudentCount} mobile accounts ready";

        public string MissingSummaryText =>
            MissingAccountCount == 0
                ? "All advisory learners already have login details."
                : $"{MissingAccountCount} learner{(MissingAccountCount == 1 ? string.Empty : "s")} still need account details.";

        public bool HasAccounts => Accounts.Count > 0;

        public string EmptyStateText => "No advisory learners loaded for " + ClassDisplayText + ". Add learners in Official List first.";

        public int TotalParentAccountCount => ParentAccounts.Count;

        public int ReadyParentAccountCount => ParentAccounts.Count(account => account.HasAccount);

        public int MissingParentAccountCount => Math.Max(0, TotalParentAccountCount - ReadyParentAccountCount);

        public string ParentSummaryText => $"{ReadyParentAccountCount} of {TotalParentAccountCount} parent/guardian accounts ready";

        public string MissingParentSummaryText =>
            MissingParentAccountCount == 0
                ? "All advisory learners already have parent/guardian login details."
                : $"{MissingParentAccountCount} parent/guardian account{(MissingParentAccountCount == 1 ? string.Empty : "s")} still need login details.";

        public bool HasParentAccounts => ParentAccounts.Count > 0;

        public string ParentEmptyStateText => "No parent/guardian accounts loaded for " + ClassDisplayText + ". Add learners in Official List first.";

        /// <summary>
        /// These four header members are computed from the tab index, so
        /// OnSelectedMobileLoginTabIndexChanged raises change notifications for them. On the parent
        /// tab the second header button prints instead of copying.
        /// </summary>
        public string HeaderCreateButtonText => SelectedMobileLoginTabIndex == 1 ? "Create Parent Accounts" : "Create Accounts";

        public string HeaderCopyButtonText => SelectedMobileLoginTabIndex == 1 ? "Print Details" : "Copy Details";

        public System.Windows.Input.ICommand HeaderCreateCommand => SelectedMobileLoginTabIndex == 1 ? CreateParentAccountsCommand : CreateAccountsCommand;

        public System.Windows.Input.ICommand HeaderCopyCommand => SelectedMobileLoginTabIndex == 1 ? PrintParentLoginDetailsCommand : CopyLoginDetailsCommand;

        /// <summary>
        /// Raises notifications for the header members, which compute their values but do not
        /// announce changes by themselves.
        /// </summary>
        partial void OnSelectedMobileLoginTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(HeaderCreateButtonText));
            OnPropertyChanged(nameof(HeaderCopyButtonText));
            OnPropertyChanged(nameof(HeaderCreateCommand));
            OnPropertyChanged(nameof(HeaderCopyCommand));
        }

        [RelayCommand]
        private void SelectLearnersTab()
        {
            SelectedMobileLoginTabIndex = 0;
        }

        [RelayCommand]
        private void SelectParentGuardianTab()
        {
            SelectedMobileLoginTabIndex = 1;
        }

        /// <summary>
        /// Builds a lookup from saved rows keyed case-insensitively by student key, skipping blank
        /// keys. When saved rows share a key, the last one wins. For example, two saved rows keyed
        /// "male|santos|juan|account" give one entry holding the later row.
        /// </summary>
        public void RefreshAccounts()
        {
            var storedAccountsByKey = store.Accounts
                .Where(account => !string.IsNullOrWhiteSpace(account.StudentKey))
                .GroupBy(account => account.StudentKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last(),
                    StringComparer.OrdinalIgnoreCase);
            var storedParentAccountsByKey = store.ParentAccounts
                .Where(account => !string.IsNullOrWhiteSpace(account.StudentKey))
                .GroupBy(account => account.StudentKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last(),
                    StringComparer.OrdinalIgnoreCase);

            // Both collections are cleared and rebuilt together, so a learner row and its parent
            // row always share the same position and Number.
            Accounts.Clear();
            ParentAccounts.Clear();
            var number = 1;
            // Roster rows with no last name, first name or middle initial are skipped and do not
            // use up a number. Numbering therefore stays 1, 2, 3… across the learners that are
            // kept.
            foreach (var student in mainViewModel.AdvisoryStudentRows.Where(HasStudentName))
            {
                var studentKey = BuildStudentKey(student);
                // A lookup miss leaves the saved account null, so the row starts without
                // credentials. Saved credentials reattach only while gender and name tokens give
                // the same key. Two roster rows with the same key both pick up the same saved
                // account.
                storedAccountsByKey.TryGetValue(studentKey, out var storedAccount);
                storedParentAccountsByKey.TryGetValue(studentKey, out var storedParentAccount);
                var studentDisplayName = BuildStudentDisplayName(student);

                var studentAccount = new AdvisoryMobileAccountRow(
                    number: number++,
                    studentNumber: student.Number,
                    studentKey: studentKey,
                    firstName: student.FirstName,
                    lastName: student.LastName,
                    studentName: studentDisplayName,
                    isFemale: student.IsFemale,
                    storedAccount: storedAccount);
                Accounts.Add(studentAccount);
                ParentAccounts.Add(new AdvisoryParentMobileAccountRow(
                    number: studentAccount.Number,
                    studentNumber: student.Number,
                    studentKey: studentKey,
                    studentName: studentDisplayName,
                    storedAccount: storedParentAccount));
            }

            // Raises change notifications for the summary properties, because changes to the
            // collections do not notify those computed values.
            RefreshSummaryState();
            QueueAutomaticExternalSync();
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CreateParentAccounts()
        {
            if (ParentAccounts.Count == 0)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "No advisory learners are loaded for " + ClassDisplayText + ". Add learners in Official List first.",
                    "No Learners",
                    MessageBoxImage.Warning);
                return;
            }

            // Starts the set of taken names with the current learner usernames, so a parent
            // username never equals a learner username that is in Accounts. The comparison ignores
            // case.
            var usedParentUsernames = new HashSet<string>(Accounts
                .Select(account => account.Username)
                .Where(username => !string.IsNullOrWhiteSpace(username)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var account in ParentAccounts)
            {
                account.ParentName = BuildParentDisplayName(account.StudentName);
                // Siblings share a last-name token, so the second one gets a numeric suffix, for
                // example "parent.santos" and then "parent.santos2". The order of ParentAccounts
                // decides which row keeps the plain name.
                account.Username = CreateUniqueParentUsername(account, usedParentUsernames);

                if (string.IsNullOrWhiteSpace(account.Password))
                {
                    account.Password = GeneratePassword();
                }

                if (string.IsNullOrWhiteSpace(account.Pin))
                {
                    account.Pin = GeneratePin();
                }

                if (account.CreatedAtUtc == default)
                {
                    account.CreatedAtUtc = DateTime.UtcNow;
                }
            }

            // Saving comes before the sync, so the credentials are stored locally even if the sync
            // fails or the network is down.
            SaveAccounts();
            RefreshSummaryState();
            var syncResult = await TrySyncParentMobileLoginAccountsAsync();

            // A failed result still means the credentials were saved. The result's message, such
            // as a missing configuration or no network, is added to the warning.
            if (syncResult?.IsSuccess == true)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Parent/guardian login details are ready and synced to the mobile app.",
                    "Parent Accounts Created",
                    MessageBoxImage.Information);
            }
            else if (syncResult != null)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Parent/guardian login details are ready locally, but they were not synced online yet.\n\n" + syncResult.Message,
                    "Parent Accounts Created",
                    MessageBoxImage.Warning);
            }
            else
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Parent/guardian login details are ready for the advisory class.",
                    "Parent Accounts Created",
                    MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CreateAccounts()
        {
            if (Accounts.Count == 0)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "No advisory learners are loaded for " + ClassDisplayText + ". Add learners in Official List first.",
                    "No Learners",
                    MessageBoxImage.Warning);
                return;
            }

            // Unlike the parent version, this set starts empty: learner usernames are checked only
            // against each other within this run.
            var usedUsernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var account in Accounts)
            {
                account.Username = CreateUniqueUsername(account, usedUsernames);

                if (string.IsNullOrWhiteSpace(account.Password))
                {
                    account.Password = GeneratePassword();
                }

                if (string.IsNullOrWhiteSpace(account.Pin))
                {
                    account.Pin = GeneratePin();
                }

                if (account.CreatedAtUtc == default)
                {
                    account.CreatedAtUtc = DateTime.UtcNow;
                }
            }

            SaveAccounts();
            RefreshSummaryState();
            var syncResult = await TrySyncStudentMobileLoginAccountsAsync();

            if (syncResult?.IsSuccess == true)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Mobile login details are ready and synced to the student mobile app.",
                    "Accounts Created",
                    MessageBoxImage.Information);
            }
            else if (syncResult != null)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Mobile login details are ready locally, but they were not synced online yet.\n\n" + syncResult.Message,
                    "Accounts Created",
                    MessageBoxImage.Warning);
            }
            else
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Mobile login details are ready for the advisory class.",
                    "Accounts Created",
                    MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        private void CopyLoginDetails()
        {
            // Copying requires every row to be complete, so a partial table with blank credentials
            // is never put on the clipboard.
            if (Accounts.Count == 0)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "There are no mobile login details to copy.",
                    "Nothing To Copy",
                    MessageBoxImage.Warning);
                return;
            }

            if (Accounts.Any(account => !account.HasAccount))
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Please click Create Accounts first so every learner has a username, password, and PIN.",
                    "Accounts Not Ready",
                    MessageBoxImage.Warning);
                return;
            }

            // Writes a title line, a header line, and one tab-separated line per learner, so
            // pasting into a spreadsheet splits the fields into columns.
            var builder = new StringBuilder();
            builder.AppendLine("CyreDor Mobile Login Details - " + ClassDisplayText);
            builder.AppendLine("No\tLearner\tUsername\tPassword\tPIN");

            foreach (var account in Accounts)
            {
                builder.AppendLine($"{account.Number}\t{account.StudentName}\t{account.Username}\t{account.Password}\t{account.Pin}");
            }

            // Any exception thrown while setting the clipboard is caught and reported instead of
            // being allowed to propagate.
            try
            {
                Clipboard.SetText(builder.ToString());
                CyreDor.Application.Services.AppMessageBox.Show("Mobile login details were copied to the clipboard.", "Copied", MessageBoxImage.Information);
            }
            catch
            {
                CyreDor.Application.Services.AppMessageBox.Show("CyreDor could not copy the mobile login details to the clipboard.", "Copy Failed", MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        private void CopyParentLoginDetails()
        {
            if (ParentAccounts.Count == 0)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "There are no parent/guardian mobile login details to copy.",
                    "Nothing To Copy",
                    MessageBoxImage.Warning);
                return;
            }

            if (ParentAccounts.Any(account => !account.HasAccount))
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Please click Create Parent Accounts first so every guardian has a username, password, and PIN.",
                    "Accounts Not Ready",
                    MessageBoxImage.Warning);
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine("CyreDor Parent/Guardian Mobile Login Details - " + ClassDisplayText);
            builder.AppendLine("No\tLearner\tParent/Guardian\tUsername\tPassword\tPIN");

            foreach (var account in ParentAccounts)
            {
                builder.AppendLine($"{account.Number}\t{account.StudentName}\t{account.ParentName}\t{account.Username}\t{account.Password}\t{account.Pin}");
            }

            try
            {
                Clipboard.SetText(builder.ToString());
                CyreDor.Application.Services.AppMessageBox.Show("Parent/guardian mobile login details were copied to the clipboard.", "Copied", MessageBoxImage.Information);
            }
            catch
            {
                CyreDor.Application.Services.AppMessageBox.Show("CyreDor could not copy the parent/guardian mobile login details to the clipboard.", "Copy Failed", MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        private void PrintParentLoginDetails()
        {
            if (ParentAccounts.Count == 0)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "There are no parent/guardian mobile login details to print.",
                    "Nothing To Print",
                    MessageBoxImage.Warning);
                return;
            }

            if (ParentAccounts.Any(account => !account.HasAccount))
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Please click Create Parent Accounts first so every guardian has a username, password, and PIN.",
                    "Accounts Not Ready",
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                var printDialog = new PrintDialog();
                // Portrait A4 is set on the print ticket before the dialog opens, so it is
                // preselected and its size is what CreateParentLoginDetailsPrintDocument reads
                // afterwards.
                if (printDialog.PrintTicket != null)
                {
                    printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                    printDialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                }
                if (printDialog.ShowDialog() != true)
                {
                    return;
                }

                // Passes a copy of the rows, so the document is built from the rows as they were
                // at this moment.
                var document = CreateParentLoginDetailsPrintDocument(
                    printDialog,
                    ParentAccounts.ToList(),
                    ClassDisplayText);

                printDialog.PrintDocument(document.DocumentPaginator, "CyreDor Parent Login Details");
                CyreDor.Application.Services.AppMessageBox.Show(
                    "Parent/guardian login details were sent to the printer.",
                    "Print Details",
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CyreDor.Application.Services.AppMessageBox.Show(
                    "CyreDor could not print the parent/guardian login details.\n\n" + ex.Message,
                    "Print Failed",
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Lays the cards out in two columns and four rows per page, inside a 34-unit margin on
        /// each side, with a 14-unit gap between columns and a 12-unit gap between rows.
        /// </summary>
        private static FixedDocument CreateParentLoginDetailsPrintDocument(
            PrintDialog printDialog,
            IReadOnlyList<AdvisoryParentMobileAccountRow> accounts,
            string classDisplayText)
        {
            // Takes the ticket's media size first, then the dialog's printable area, then 794 by
            // 1123 when neither is a positive number.
            var pageWidth = ResolvePrintDimension(printDialog.PrintTicket?.PageMediaSize?.Width, printDialog.PrintableAreaWidth, 794);
            var pageHeight = ResolvePrintDimension(printDialog.PrintTicket?.PageMediaSize?.Height, printDialog.PrintableAreaHeight, 1123);
            // The 68 removes the 34-unit margin on both sides. The clamp keeps the usable size at
            // 1 or more when the page is smaller than the margins.
            var safeWidth = Math.Max(1, pageWidth - 68);
            var safeHeight = Math.Max(1, pageHeight - 68);
            // With the fallback size, the usable width is 726, so each card is (726 - 14) / 2 =
            // 356 wide. The usable height is 1055, so each card is (1055 - 36) / 4 = 254.75 high.
            // The 36 covers three row gaps of 12.
            var cardWidth = (safeWidth - 14) / 2;
            var cardHeight = (safeHeight - 36) / 4;
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

            // Starts a new page every eight accounts. For example, 19 accounts give pages holding
            // 8, 8 and 3 cards.
            for (var pageStart = 0; pageStart < accounts.Count; pageStart += 8)
            {
                var fixedPage = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White
                };

                var pageAccounts = accounts.Skip(pageStart).Take(8).ToList();
                for (var index = 0; index < pageAccounts.Count; index++)
                {
                    // Fills cards across each row before moving down. For example, index 5 goes to
                    // row 2, column 1: left is 34 + 356 + 14 = 404 and top is 34 + 2 × (254.75 +
                    // 12) = 567.5 with the fallback size.
                    var row = index / 2;
                    var column = index % 2;
                    var card = CreateParentLoginDetailsCard(pageAccounts[index], classDisplayText, cardWidth, cardHeight);
                    FixedPage.SetLeft(card, 34 + (column * (cardWidth + 14)));
                    FixedPage.SetTop(card, 34 + (row * (cardHeight + 12)));
                    fixedPage.Children.Add(card);
                }

                // Runs layout on the page before it is added to the document, so the cards have
                // their final sizes and positions when it is printed.
                fixedPage.Measure(new Size(pageWidth, pageHeight));
                fixedPage.Arrange(new Rect(new Size(pageWidth, pageHeight)));
                fixedPage.UpdateLayout();

                // PageContent accepts its FixedPage through the IAddChild interface, which is why
                // the page is added with a cast.
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                document.Pages.Add(pageContent);
            }

            return document;
        }

        /// <summary>
        /// Stacks a title, the learner and class, a divider, the username, password and PIN, and a
        /// closing note. The card's Border is given the exact width and height computed by the page
        /// layout.
        /// </summary>
        private static Border CreateParentLoginDetailsCard(
            AdvisoryParentMobileAccountRow account,
            string classDisplayText,
            double width,
            double height)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            panel.Children.Add(new TextBlock
            {
                Text = "CyreDor Parent Login",
                FontSize = 13,
                FontWeight = FontWeights.Black,
                Foreground = BrushFromHex("#0D3A42"),
                Margin = new Thickness(0, 0, 0, 8),
                TextAlignment = TextAlignment.Center
            });

            panel.Children.Add(CreatePrintDetailRow("Learner", account.StudentName, emphasize: true));
            panel.Children.Add(CreatePrintDetailRow("Class", classDisplayText));
            panel.Children.Add(CreatePrintDivider());
            panel.Children.Add(CreatePrintDetailRow("Username", account.Username, emphasize: true));
            panel.Children.Add(CreatePrintDetailRow("Password", account.Password, emphasize: true));
            panel.Children.Add(CreatePrintDetailRow("PIN", account.Pin, emphasize: true));
            panel.Children.Add(new TextBlock
            {
                Text = "Use these details to sign in as Parent / Guardian in CyreDor Mobile.",
                FontSize = 9,
                Foreground = BrushFromHex("#47656A"),
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            });

            return new Border
            {
                Width = width,
                Height = height,
                Background = Brushes.White,
                BorderBrush = BrushFromHex("#2A8C99"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = panel
            };
        }

        /// <summary>
        /// Builds a two-column grid with a fixed 72-unit label column and a value column that fills
        /// the rest. A blank value is shown as "-", and emphasized values are drawn larger and
        /// bolder.
        /// </summary>
        private static FrameworkElement CreatePrintDetailRow(string label, string value, bool emphasize = false)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#5D7378"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelText, 0);
            row.Children.Add(labelText);

            var valueText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim(),
                FontSize = emphasize ? 11 : 10,
                FontWeight = emphasize ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = BrushFromHex("#10272D"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);

            return row;
        }

        private static FrameworkElement CreatePrintDivider()
        {
            return new Border
            {
                Height = 1,
                Background = BrushFromHex("#D4EEF2"),
                Margin = new Thickness(0, 8, 0, 8)
            };
        }

        /// <summary>
        /// Treats null, NaN, zero and negative values as missing. For example, with preferred null
        /// and fallback 700 it returns 700; with preferred NaN and fallback 0 it returns the
        /// default value.
        /// </summary>
        private static double ResolvePrintDimension(double? preferred, double fallback, double defaultValue)
        {
            if (preferred.HasValue && !double.IsNaN(preferred.Value) && preferred.Value > 0)
            {
                return preferred.Value;
            }

            return double.IsNaN(fallback) || fallback <= 0
                ? defaultValue
                : fallback;
        }

        /// <summary>
        /// Freezing makes the brush immutable, so WPF does not need to track changes to it while it
        /// is used on the printed pages. A string that cannot be parsed as a color throws here, and
        /// the print command's catch reports it.
        /// </summary>
        private static System.Windows.Media.Brush BrushFromHex(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Replaces both lists in the store with snapshots of the current rows and writes the store
        /// for the current user. A row without a creation time is saved with the current time. The
        /// save also marks an automatic sync as pending.
        /// </summary>
        private void SaveAccounts()
        {
            store.ClassName = ClassDisplayText;
            store.UpdatedAtUtc = DateTime.UtcNow;
            store.Accounts = Accounts
                .Select(account => new CyreDor.Application.Services.AdvisoryMobileAccountStoreRow
                {
                    StudentKey = account.StudentKey,
                    StudentNumber = account.StudentNumber,
                    StudentName = account.StudentName,
                    IsFemale = account.IsFemale,
                    Username = account.Username,
                    Password = account.Password,
                    Pin = account.Pin,
                    CreatedAtUtc = account.CreatedAtUtc == default ? DateTime.UtcNow : account.CreatedAtUtc
                })
                .ToList();
            store.ParentAccounts = ParentAccounts
                .Select(account => new CyreDor.Application.Services.AdvisoryParentMobileAccountStoreRow
                {
                    StudentKey = account.StudentKey,
                    StudentNumber = account.StudentNumber,
                    StudentName = account.StudentName,
                    ParentName = account.ParentName,
                    Username = account.Username,
                    Password = account.Password,
                    Pin = account.Pin,
                    CreatedAtUtc = account.CreatedAtUtc == default ? DateTime.UtcNow : account.CreatedAtUtc
                })
                .ToList();

            CyreDor.Application.Services.AdvisoryMobileAccountStoreService.SaveForCurrentUser(store);
            QueueAutomaticExternalSync();
        }

        /// <summary>
        /// Checks in order that every row is complete, that sync is configured and that a network
        /// is available. Each failure comes back as a failed result rather than an exception.
        /// </summary>
        private async System.Threading.Tasks.Task<CyreDor.Application.Services.ExternalSyncResult?> TrySyncStudentMobileLoginAccountsAsync()
        {
            if (Accounts.Any(account => !account.HasAccount))
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "Every learner must have a username, password, and PIN before syncing to the student mobile app.");
            }

            var status = CyreDor.Application.Services.ExternalSyncService.GetStatus();
            if (!status.IsConfigured)
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "Student mobile app sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to %AppData%\\CyreDor\\activation-config.json.");
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "No internet connection is available. CyreDor will keep the login details locally until you sync again.");
            }

            var payload = BuildStudentMobileLoginSyncPayload();
            var result = await CyreDor.Application.Services.ExternalSyncService.SyncStudentMobileLoginAccountsAsync(payload);
            // Recording the signature stops the timer from resending this same payload. Setting
            // the pending flag makes the next tick compare the other payload type as well.
            if (result.IsSuccess)
            {
                lastStudentExternalSyncSignature = BuildExternalPayloadSignature(payload);
                externalAutoSyncPending = true;
            }

            return result;
        }

        /// <summary>
        /// An empty class counts as success with zero accounts, so callers that sync everything can
        /// go on without treating it as an error.
        /// </summary>
        public async System.Threading.Tasks.Task<CyreDor.Application.Services.ExternalSyncResult> SyncStudentMobileLoginAccountsToCloudAsync()
        {
            if (Accounts.Count == 0)
            {
                return CyreDor.Application.Services.ExternalSyncResult.Success(
                    "No student mobile login accounts to sync.",
                    0);
            }

            // ConfigureAwait(false) lets the rest of this method run off the UI thread. Only the
            // returned result is handled after the await.
            return await TrySyncStudentMobileLoginAccountsAsync().ConfigureAwait(false)
                ?? CyreDor.Application.Services.ExternalSyncResult.Fail("Student mobile login account sync could not be started.");
        }

        /// <summary>
        /// Mirrors the learner sync for parent rows, using the parent payload and its own signature
        /// field.
        /// </summary>
        private async System.Threading.Tasks.Task<CyreDor.Application.Services.ExternalSyncResult?> TrySyncParentMobileLoginAccountsAsync()
        {
            if (ParentAccounts.Any(account => !account.HasAccount))
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "Every parent/guardian must have a username, password, and PIN before syncing to the mobile app.");
            }

            var status = CyreDor.Application.Services.ExternalSyncService.GetStatus();
            if (!status.IsConfigured)
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "Parent/guardian mobile app sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to %AppData%\\CyreDor\\activation-config.json.");
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return CyreDor.Application.Services.ExternalSyncResult.Fail(
                    "No internet connection is available. CyreDor will keep the parent/guardian login details locally until you sync again.");
            }

            var payload = BuildParentMobileLoginSyncPayload();
            var result = await CyreDor.Application.Services.ExternalSyncService.SyncParentMobileLoginAccountsAsync(payload);
            if (result.IsSuccess)
            {
                lastParentExternalSyncSignature = BuildExternalPayloadSignature(payload);
                externalAutoSyncPending = true;
            }

            return result;
        }

        public async System.Threading.Tasks.Task<CyreDor.Application.Services.ExternalSyncResult> SyncParentMobileLoginAccountsToCloudAsync()
        {
            if (ParentAccounts.Count == 0)
            {
                return CyreDor.Application.Services.ExternalSyncResult.Success(
                    "No parent/guardian mobile login accounts to sync.",
                    0);
            }

            return await TrySyncParentMobileLoginAccountsAsync().ConfigureAwait(false)
                ?? CyreDor.Application.Services.ExternalSyncResult.Fail("Parent/guardian mobile login account sync could not be started.");
        }

        /// <summary>
        /// Only sets the flag and increases the version. The send itself is left to the next timer
        /// tick, so several quick changes lead to a single sync.
        /// </summary>
        private void QueueAutomaticExternalSync()
        {
            externalAutoSyncPending = true;
            externalAutoSyncVersion++;
        }

        private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
        {
            await TryRunAutomaticExternalSyncAsync();
        }

        private async System.Threading.Tasks.Task TryRunAutomaticExternalSyncAsync()
        {
            // Does nothing while a sync is already running or nothing is pending. It leaves the
            // flag set when returning early for a missing network or configuration, so a later
            // tick retries.
            if (!externalAutoSyncPending || externalAutoSyncInProgress)
            {
                return;
            }

            // Each payload type is eligible only when its list is non-empty and every row in it is
            // complete. If neither is eligible, the pending flag stays set.
            var hasStudentAccounts = Accounts.Count > 0 && Accounts.All(account => account.HasAccount);
            var hasParentAccounts = ParentAccounts.Count > 0 && ParentAccounts.All(account => account.HasAccount);
            if (!hasStudentAccounts && !hasParentAccounts)
            {
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }

            var status = CyreDor.Application.Services.ExternalSyncService.GetStatus();
            if (!status.IsConfigured)
            {
                return;
            }

            var observedVersion = externalAutoSyncVersion;
            var studentPayload = hasStudentAccounts ? BuildStudentMobileLoginSyncPayload() : null;
            var parentPayload = hasParentAccounts ? BuildParentMobileLoginSyncPayload() : null;
            // For a type that is not eligible, the last recorded signature is used instead, so
            // that type always compares as unchanged and is not sent.
            var studentSignature = studentPayload == null
                ? lastStudentExternalSyncSignature
                : BuildExternalPayloadSignature(studentPayload);
            var parentSignature = parentPayload == null
                ? lastParentExternalSyncSignature
                : BuildExternalPayloadSignature(parentPayload);
            var needsStudentSync = studentPayload != null &&
                !string.Equals(studentSignature, lastStudentExternalSyncSignature, StringComparison.Ordinal);
            var needsParentSync = parentPayload != null &&
                !string.Equals(parentSignature, lastParentExternalSyncSignature, StringComparison.Ordinal);

            // When both signatures match what was last accepted, the flag is cleared, so later
            // ticks do nothing until a new change is queued.
            if (!needsStudentSync && !needsParentSync)
            {
                externalAutoSyncPending = false;
                return;
            }

            externalAutoSyncInProgress = true;
            // A type that did not need sending counts as already synced. Only a needed send that
            // fails leaves its flag false and keeps the sync pending.
            var studentSynced = !needsStudentSync;
            var parentSynced = !needsParentSync;
            try
            {
                if (needsStudentSync && studentPayload != null)
                {
                    var result = await CyreDor.Application.Services.ExternalSyncService.SyncStudentMobileLoginAccountsAsync(studentPayload);
                    if (result.IsSuccess)
                    {
                        lastStudentExternalSyncSignature = studentSignature;
                        studentSynced = true;
                    }
                }

                if (needsParentSync && parentPayload != null)
                {
                    var result = await CyreDor.Application.Services.ExternalSyncService.SyncParentMobileLoginAccountsAsync(parentPayload);
                    if (result.IsSuccess)
                    {
                        lastParentExternalSyncSignature = parentSignature;
                        parentSynced = true;
                    }
                }

                // Stays pending after any failed send, or when the version moved during the
                // awaits. For example, if RefreshAccounts ran while the learner payload was being
                // sent, the next tick rebuilds both payloads and compares again.
                externalAutoSyncPending = !studentSynced || !parentSynced || observedVersion != externalAutoSyncVersion;
            }
            finally
            {
                // Resetting the guard in finally means an exception from the service does not
                // block every later tick.
                externalAutoSyncInProgress = false;
            }
        }

        private CyreDor.Application.Services.ExternalParentMobileLoginSyncPayload BuildParentMobileLoginSyncPayload()
        {
            var teacher = BuildExternalTeacher();
            var classInfo = new CyreDor.Application.Services.ExternalSyncClassInfo
            {
                GradeSection = ClassDisplayText
            };

            // Credentials are trimmed here, so the service and the signature see the trimmed text.
            // The saved and displayed values keep any surrounding whitespace.
            return new CyreDor.Application.Services.ExternalParentMobileLoginSyncPayload
            {
                Teacher = teacher,
                ClassInfo = classInfo,
                Accounts = ParentAccounts
                    .Select(account => new CyreDor.Application.Services.ExternalParentMobileLoginAccount
                    {
                        Number = account.StudentNumber,
                        StudentKey = account.StudentKey,
                        StudentName = account.StudentName,
                        ParentName = account.ParentName,
                        Username = account.Username.Trim(),
                        Password = account.Password.Trim(),
                        Pin = account.Pin.Trim()
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Each learner entry also carries ranking grades. These are null when
        /// BuildStudentRankingGrades cannot match the learner to exactly one roster row and one
        /// displayed row in each shown term.
        /// </summary>
        private CyreDor.Application.Services.ExternalStudentMobileLoginSyncPayload BuildStudentMobileLoginSyncPayload()
        {
            var teacher = BuildExternalTeacher();
            var classInfo = new CyreDor.Application.Services.ExternalSyncClassInfo
            {
                GradeSection = ClassDisplayText
            };

            return new CyreDor.Application.Services.ExternalStudentMobileLoginSyncPayload
            {
                Teacher = teacher,
                ClassInfo = classInfo,
                Accounts = Accounts
                    .Select(account => new CyreDor.Application.Services.ExternalStudentMobileLoginAccount
                    {
                        Number = account.StudentNumber,
                        StudentKey = account.StudentKey,
                        StudentName = account.StudentName,
                        FirstName = account.FirstName,
                        LastName = account.LastName,
                        Gender = account.GenderText,
                        Username = account.Username.Trim(),
                        Password = account.Password.Trim(),
                        Pin = account.Pin.Trim(),
                        Grades = BuildStudentRankingGrades(account)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Username and email come from the current login first and fall back to the registered
        /// user. For the name the order is reversed: the registered user's name is preferred.
        /// </summary>
        private static CyreDor.Application.Services.ExternalSyncTeacher BuildExternalTeacher()
        {
            var currentUser = CyreDor.Application.Services.LoginSecurityService.CurrentUser;
            var registeredUser = CyreDor.Application.Services.RegistrationService.LoadRegisteredUser();

            return new CyreDor.Application.Services.ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(currentUser?.Username, registeredUser?.Username),
                Email = FirstNonWhiteSpace(currentUser?.EmailAddress, registeredUser?.EmailAddress),
                Name = FirstNonWhiteSpace(
                    BuildTeacherName(registeredUser?.FirstName, registeredUser?.MiddleInitial, registeredUser?.LastName),
                    BuildTeacherName(currentUser?.FirstName, currentUser?.MiddleInitial, currentUser?.LastName))
            };
        }

        /// <summary>
        /// Changing any included field, such as a password, a class name or a grade, changes the
        /// signature and triggers a resend. Grades are included as JSON. First name, last name and
        /// gender are not included, so changing only those does not change the signature.
        /// </summary>
        private static string BuildExternalPayloadSignature(CyreDor.Application.Services.ExternalStudentMobileLoginSyncPayload payload)
        {
            var builder = new StringBuilder();
            builder.Append(payload.Teacher.Username)
                .Append('|')
                .Append(payload.Teacher.Email)
                .Append('|')
                .Append(payload.Teacher.Name)
                .Append('|')
                .Append(payload.ClassInfo.GradeSection)
                .Append('|')
                .Append(payload.Accounts.Count);

            foreach (var account in payload.Accounts)
            {
                builder.Append('|')
                    .Append(account.Number)
                    .Append(',')
                    .Append(account.StudentKey)
                    .Append(',')
                    .Append(account.StudentName)
                    .Append(',')
                    .Append(account.Username)
                    .Append(',')
                    .Append(account.Password)
                    .Append(',')
                    .Append(account.Pin)
                    .Append(',')
                    .Append(JsonSerializer.Serialize(account.Grades));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the same kind of signature for parent payloads, with the parent name in place of
        /// grades.
        /// </summary>
        private static string BuildExternalPayloadSignature(CyreDor.Application.Services.ExternalParentMobileLoginSyncPayload payload)
        {
            var builder = new StringBuilder();
            builder.Append(payload.Teacher.Username)
                .Append('|')
                .Append(payload.Teacher.Email)
                .Append('|')
                .Append(payload.Teacher.Name)
                .Append('|')
                .Append(payload.ClassInfo.GradeSection)
                .Append('|')
                .Append(payload.Accounts.Count);

            foreach (var account in payload.Accounts)
            {
                builder.Append('|')
                    .Append(account.Number)
                    .Append(',')
                    .Append(account.StudentKey)
                    .Append(',')
                    .Append(account.StudentName)
                    .Append(',')
                    .Append(account.ParentName)
                    .Append(',')
                    .Append(account.Username)
                    .Append(',')
                    .Append(account.Password)
                    .Append(',')
                    .Append(account.Pin);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Raises change notifications for every summary property, because they are computed from
        /// the collections and the subtitle and do not report changes by themselves.
        /// </summary>
        private void RefreshSummaryState()
        {
            OnPropertyChanged(nameof(ClassDisplayText));
            OnPropertyChanged(nameof(TotalStudentCount));
            OnPropertyChanged(nameof(ReadyAccountCount));
            OnPropertyChanged(nameof(MissingAccountCount));
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(MissingSummaryText));
            OnPropertyChanged(nameof(HasAccounts));
            OnPropertyChanged(nameof(EmptyStateText));
            OnPropertyChanged(nameof(TotalParentAccountCount));
            OnPropertyChanged(nameof(ReadyParentAccountCount));
            OnPropertyChanged(nameof(MissingParentAccountCount));
            OnPropertyChanged(nameof(ParentSummaryText));
            OnPropertyChanged(nameof(MissingParentSummaryText));
            OnPropertyChanged(nameof(HasParentAccounts));
            OnPropertyChanged(nameof(ParentEmptyStateText));
        }

        private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
        {
            RefreshAccounts();
        }

        /// <summary>
        /// Rebuilds the rows when the subtitle, grade level, section or student list version
        /// changes. Other property changes on the main view model are ignored.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.PageSubtitle) ||
                e.PropertyName == nameof(MainViewModel.GradeLevel) ||
                e.PropertyName == nameof(MainViewModel.SectionName) ||
                e.PropertyName == nameof(MainViewModel.StudentListVersion))
            {
                RefreshAccounts();
            }
        }

        /// <summary>
        /// Builds "first.last" from cleaned name tokens. If either token comes out as "account",
        /// which CreateSafeToken returns when a name has no letters or digits, the username is
        /// built from the display name instead.
        /// </summary>
        private string CreateUniqueUsername(AdvisoryMobileAccountRow account, HashSet<string> usedUsernames)
        {
            var first = CreateSafeToken(account.FirstName);
            var last = CreateSafeToken(account.LastName);
            var baseUsername = first + "." + last;

            if (string.Equals(first, "account", StringComparison.Ordinal) || string.Equals(last, "account", StringComparison.Ordinal))
            {
                baseUsername = CreateUsernameFromDisplayName(account.StudentName);
            }

            var username = baseUsername;
            var suffix = 2;

            // HashSet.Add returns false for a name that is already taken, ignoring case, so the
            // suffix counts up from 2: "juan.santos", then "juan.santos2", then "juan.santos3".
            while (!usedUsernames.Add(username))
            {
                username = $"{baseUsername}{suffix++}";
            }

            return username;
        }

        private static string BuildParentDisplayName(string studentName)
        {
            return ("Parent/Guardian of " + studentName).Trim();
        }

        /// <summary>
        /// Uses "parent." plus the learner's last-name token. Name collisions get numeric suffixes
        /// in the same way as learner usernames.
        /// </summary>
        private string CreateUniqueParentUsername(AdvisoryParentMobileAccountRow account, HashSet<string> usedUsernames)
        {
            var baseUsername = "parent." + CreateLastNameTokenFromDisplayName(account.StudentName);
            var username = baseUsername;
            var suffix = 2;

            while (!usedUsernames.Add(username))
            {
                username = $"{baseUsername}{suffix++}";
            }

            return username;
        }

        /// <summary>
        /// A split with a limit of 2 always returns at least one element, so the text before the
        /// first comma is used whenever it is not blank. For example, "Santos, Juan B." gives
        /// "santos". Otherwise the last space-separated word is used, and "parent" when there are
        /// none.
        /// </summary>
        private static string CreateLastNameTokenFromDisplayName(string studentName)
        {
            var commaParts = studentName.Split(',', 2, StringSplitOptions.TrimEntries);
            if (commaParts.Length >= 1 && !string.IsNullOrWhiteSpace(commaParts[0]))
            {
                return CreateSafeToken(commaParts[0]);
            }

            var parts = studentName
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToArray();

            return parts.Length == 0 ? "parent" : CreateSafeToken(parts[^1]);
        }

        /// <summary>
        /// For "Santos, Juan B." the last-name part is "Santos" and the first-name part becomes
        /// "Juan", giving "juan.santos". Without a comma it uses the first and last words, or one
        /// token for a single word. For example, "Santos" gives "santos".
        /// </summary>
        private static string CreateUsernameFromDisplayName(string studentName)
        {
            var commaParts = studentName.Split(',', 2, StringSplitOptions.TrimEntries);
            if (commaParts.Length == 2)
            {
                var last = CreateSafeToken(commaParts[0]);
                var first = CreateSafeToken(RemoveLikelyMiddleInitial(commaParts[1]));
                return first + "." + last;
            }

            var parts = studentName
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToArray();

            if (parts.Length >= 2)
            {
                return CreateSafeToken(parts[0]) + "." + CreateSafeToken(parts[^1]);
            }

            return CreateSafeToken(studentName);
        }

        /// <summary>
        /// Drops the last word only when, after removing a trailing period, it is a single letter
        /// and there is more than one word. For example, "Juan B." becomes "Juan", "Ana Maria" is
        /// kept, and a lone "B." is left as it is.
        /// </summary>
        private static string RemoveLikelyMiddleInitial(string firstName)
        {
            var pieces = firstName
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            if (pieces.Count > 1)
            {
                var last = pieces[^1].Trim().TrimEnd('.');
                if (last.Length == 1 && last.All(char.IsLetter))
                {
                    pieces.RemoveAt(pieces.Count - 1);
                }
            }

            return string.Join(" ", pieces);
        }

        /// <summary>
        /// Produces eight characters: the fixed "GS" followed by six picks made with the
        /// cryptographic random number generator. The upper bound of GetInt32 is exclusive, so
        /// every index is a valid position in the alphabet.
        /// </summary>
        private static string GeneratePassword()
        {
            var builder = new StringBuilder("GS");
            for (var i = 0; i < 6; i++)
            {
                var index = RandomNumberGenerator.GetInt32(PasswordAlphabet.Length);
                builder.Append(PasswordAlphabet[index]);
            }

            return builder.ToString();
        }

        private static string GeneratePin()
        {
            // Picks from 0 to 999999 and pads with zeros to six digits. For example, 42 becomes
            // "000042", so a PIN is always six characters.
            return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// FormD splits accented letters into a base letter and a combining mark. The marks are
        /// dropped and only letters and digits are kept, in lower case. For example, "María"
        /// becomes "maria" and "Dela Cruz" becomes "delacruz". If nothing is left, "account" is
        /// returned.
        /// </summary>
        private static string CreateSafeToken(string? value)
        {
            var normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();

            foreach (var character in normalized)
            {
                if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.Length == 0 ? "account" : builder.ToString();
        }

        /// <summary>
        /// Trims each value and returns the first one that is not blank. If none is, it returns an
        /// empty string rather than null.
        /// </summary>
        private static string FirstNonWhiteSpace(params string?[] values)
        {
            return values
                .Select(value => value?.Trim() ?? string.Empty)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Adds a period to the middle initial after removing any existing one, but keeps its
        /// letter case. For example, ("Ana", "c", "Reyes") gives "Ana c. Reyes" and all nulls give
        /// an empty string.
        /// </summary>
        private static string BuildTeacherName(string? firstName, string? middleInitial, string? lastName)
        {
            var middle = string.IsNullOrWhiteSpace(middleInitial)
                ? string.Empty
                : " " + middleInitial.Trim().TrimEnd('.') + ".";

            return (firstName?.Trim() + middle + " " + lastName?.Trim()).Trim();
        }

        private static bool HasStudentName(ClassAdvisoryStudentRow student)
        {
            return !string.IsNullOrWhiteSpace(student.LastName) ||
                !string.IsNullOrWhiteSpace(student.FirstName) ||
                !string.IsNullOrWhiteSpace(student.MiddleInitial);
        }

        /// <summary>
        /// Joins gender with the cleaned last name, first name and middle initial. For example, a
        /// male "Santos, Juan" with no initial gives "male|santos|juan|account". Changing gender or
        /// any name token changes the key and separates the row from its saved credentials.
        /// </summary>
        private static string BuildStudentKey(ClassAdvisoryStudentRow student)
        {
            var gender = student.IsFemale ? "female" : "male";
            return string.Join("|",
                gender,
                CreateSafeToken(student.LastName),
                CreateSafeToken(student.FirstName),
                CreateSafeToken(student.MiddleInitial));
        }

        /// <summary>
        /// Gives "Last, First M." with a leading or trailing comma or space removed. For example, a
        /// last name "Santos" with no first name gives "Santos", and all-blank names give
        /// "Learner".
        /// </summary>
        private static string BuildStudentDisplayName(ClassAdvisoryStudentRow student)
        {
            var middle = string.IsNullOrWhiteSpace(student.MiddleInitial)
                ? string.Empty
                : " " + student.MiddleInitial.Trim().TrimEnd('.') + ".";

            var displayName = (student.LastName.Trim() + ", " + student.FirstName.Trim() + middle).Trim(' ', ',');
            return string.IsNullOrWhiteSpace(displayName) ? "Learner" : displayName;
        }

        private List<CyreDor.Application.Services.ExternalStudentRankingGrade>? BuildStudentRankingGrades(AdvisoryMobileAccountRow account)
        {
            // Requires exactly one roster row with this key and a Student behind it. Duplicate
            // keys or a missing source give null grades instead of a guess.
            var matches = mainViewModel.AdvisoryStudentRows
                .Where(row => string.Equals(BuildStudentKey(row), account.StudentKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count != 1 || matches[0].SourceStudent is not Student student)
            {
                return null;
            }

            // Term views are handled in this fixed order, so quarterIndex 4 always means the final
            // view. Skipping the hidden fourth term with continue keeps that index unchanged.
            var quarters = new[]
            {
                mainViewModel.Q1View,
                mainViewModel.Q2View,
                mainViewModel.Q3View,
                mainViewModel.Q4View,
                mainViewModel.FinalView
            };
            var rankingGrades = new List<CyreDor.Application.Services.ExternalStudentRankingGrade>();
            for (var quarterIndex = 0; quarterIndex < quarters.Length; quarterIndex++)
            {
                if (quarterIndex == 3 && !mainViewModel.ShowQuarter4Tab)
                {
                    continue;
                }

                var quarter = quarters[quarterIndex];
                var displayedRows = quarter.DisplayedStudents
                    .Where(row => !row.IsSectionHeader && row.SourceStudent == student)
                    .ToList();
                // One term where the learner appears on zero rows or more than one row makes the
                // whole grade list null, not just that term.
                if (displayedRows.Count != 1)
                {
                    return null;
                }

                var row = displayedRows[0];
                var grades = new double?[]
                {
                    row.S1, row.S2, row.S3, row.S4, row.S5, row.S6, row.S7, row.S8, row.S9, row.S10,
                    row.S11, row.S12, row.S13, row.S14, row.S15, row.S16, row.S17, row.S18, row.S19, row.S20
                };
                // The final view is labelled "Final Grade". Other terms use the period name and
                // their position; for example, with a period name of "Term", index 1 becomes "Term
                // 2".
                var term = quarterIndex == 4
                    ? "Final Grade"
                    : $"{mainViewModel.AcademicPeriodName} {quarterIndex + 1}";
                // When blank highlights are suppressed, the scores are sent as null and the row's
                // remarks go with each subject. Otherwise subject remarks are empty.
                var hideBlanks = row.SuppressBlankHighlights;

                foreach (var (subjectOrder, subjectName) in quarter.GetClassRankingReportSubjects())
                {
                    // Subject orders index the 20 score slots S1 to S20. An order outside 0 to 19
                    // adds no entry, and ids such as "class-ranking:1:3" record the term and
                    // subject.
                    if (subjectOrder >= 0 && subjectOrder < grades.Length)
                    {
                        rankingGrades.Add(CreateRankingGrade(
                            $"class-ranking:{quarterIndex}:{subjectOrder}",
                            subjectName,
                            term,
                            quarterIndex == 4 ? "final" : "term",
                            hideBlanks ? null : grades[subjectOrder],
                            "0.##",
                            hideBlanks ? row.Remarks : string.Empty));
                    }
                }

                // Each included term ends with one general-average entry, whose id ends in
                // "average" and which uses the view's own format string.
                rankingGrades.Add(CreateRankingGrade(
                    $"class-ranking:{quarterIndex}:average",
                    "General Average",
                    term,
                    "general-average",
                    hideBlanks ? null : row.Final,
                    quarter.GeneralAverageFormatString,
                    row.Remarks));
            }

            return rankingGrades;
        }

        private static CyreDor.Application.Services.ExternalStudentRankingGrade CreateRankingGrade(
            string id,
            string subject,
            string term,
            string kind,
            double? grade,
            string format,
            string remarks)
        {
            // Only finite scores from 0 to 100 are formatted. A null, NaN or out-of-range value
            // such as 105 gives an empty display and a null score.
            var displayScore = grade is >= 0 and <= 100 && !double.IsNaN(grade.Value) && !double.IsInfinity(grade.Value)
                ? grade.Value.ToString(format, CultureInfo.InvariantCulture)
                : string.Empty;
            return new CyreDor.Application.Services.ExternalStudentRankingGrade
            {
                Id = id,
                Subject = subject,
                Term = term,
                Kind = kind,
                Score = displayScore.Length > 0
                    ? double.Parse(displayScore, CultureInfo.InvariantCulture)
                    : null,
                DisplayScore = displayScore,
                Remarks = remarks
            };
        }
    }
}
