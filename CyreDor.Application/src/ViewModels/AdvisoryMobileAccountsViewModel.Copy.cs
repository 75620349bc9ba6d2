/*
 * Builds mobile login rows for learners and their parents/guardians from the main view model's
 * advisory roster, generates usernames, passwords and PINs, saves them to the per-user store, and
 * pushes them to an external sync service. Each refresh matches students to saved accounts by a
 * key built from gender and name tokens, so saved credentials reattach to rebuilt rows. Creating
 * accounts saves, updates the summaries and syncs at once. Saves and roster refreshes also flag a
 * background sync, which a 20-second timer runs only when a payload signature differs from the
 * last successful push. Parent details can be printed as cards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyreDor.Application.ViewModels;

public sealed partial class AdvisoryMobileAccountsViewModel : ObservableObject
{
   /// <summary>
   /// Suffix characters for generated passwords: 32 symbols, without I, O, 0 or 1. Six picks give
   /// 32^6 = 1,073,741,824 possible passwords after the fixed prefix.
   /// </summary>
   private const string PasswordAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
   /// <summary>
   /// Learner rows bound to the first tab. They are cleared and rebuilt by RefreshAccounts, never
   /// replaced, so view bindings to the collection stay valid.
   /// </summary>
   private readonly ObservableCollection<AdvisoryMobileAccountRow> accounts = [];
   /// <summary>
   /// Parent/guardian rows, one per learner row, built in the same loop and the same order as the
   /// learner rows, sharing each row's number and student key.
   /// </summary>
   private readonly ObservableCollection<AdvisoryParentMobileAccountRow> parentAccounts = [];
   private readonly MainViewModel mainViewModel;
   /// <summary>
   /// Loaded once for the current user at construction. It is the source for matching saved
   /// credentials in RefreshAccounts and the target overwritten by SaveAccounts.
   /// </summary>
   private readonly AdvisoryMobileAccountStore store;
   private readonly DispatcherTimer externalAutoSyncTimer;
   /// <summary>
   /// Signature of the last student payload the service accepted. The timer compares a new
   /// signature with it to decide whether a push is needed. Empty until the first success.
   /// </summary>
   private string lastStudentExternalSyncSignature = string.Empty;
   /// <summary>
   /// Parent counterpart of the student signature, updated only after a successful parent push.
   /// </summary>
   private string lastParentExternalSyncSignature = string.Empty;
   /// <summary>
   /// Set whenever something may need pushing. The timer does nothing while it is false and clears
   /// it only when both signatures already match.
   /// </summary>
   private bool externalAutoSyncPending;
   /// <summary>
   /// Bumped by each QueueAutomaticExternalSync call. A timer run captures it before awaiting, so a
   /// change made during the pushes keeps the pending flag set for the next tick.
   /// </summary>
   private long externalAutoSyncVersion;
   /// <summary>
   /// Guards against overlapping timer runs: the async tick handler returns to the dispatcher at
   /// each await, so another tick could start while a push is still in flight.
   /// </summary>
   private bool externalAutoSyncInProgress;
   private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);

   /// <summary>
   /// Index 1 selects the parent/guardian tab. Every other value is treated as the learners tab by
   /// the header properties below.
   /// </summary>
   [ObservableProperty]
   public partial int SelectedMobileLoginTabIndex { get; set; }

   /// <summary>
   /// The header properties are computed from the tab index and raise no notifications of their
   /// own, so the change handler raises them to make the shared header buttons switch text and
   /// command.
   /// </summary>
   partial void OnSelectedMobileLoginTabIndexChanged(int value)
   {
      OnPropertyChanged(nameof(HeaderCreateButtonText));
      OnPropertyChanged(nameof(HeaderCopyButtonText));
      OnPropertyChanged(nameof(HeaderCreateCommand));
      OnPropertyChanged(nameof(HeaderCopyCommand));
   }

   public ObservableCollection<AdvisoryMobileAccountRow> Accounts => accounts;
   public ObservableCollection<AdvisoryParentMobileAccountRow> ParentAccounts => parentAccounts;

   /// <summary>
   /// Order matters: handlers are attached before the first RefreshAccounts, and the timer starts
   /// last, after the rows and the pending flag have been set up.
   /// </summary>
   public AdvisoryMobileAccountsViewModel(MainViewModel mainViewModel)
   {
      this.mainViewModel = mainViewModel;
      // Loads the saved accounts from storage before any row is built, because RefreshAccounts
      // reads them to restore credentials.
      store = AdvisoryMobileAccountStoreService.LoadForCurrentUser();
      externalAutoSyncTimer = new DispatcherTimer { Interval = ExternalAutoSyncInterval };
      externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;
      mainViewModel.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
      mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
      RefreshAccounts();
      externalAutoSyncTimer.Start();
   }

   public string PageTitle => "Mobile Login Details";

   public string PageSubtitle => "Create CyreDor mobile login accounts for your advisory class.";

   /// <summary>
   /// Falls back to a fixed label when the main view model has no subtitle. This text is written
   /// into the store, the sync payloads, the copied text and the printed cards.
   /// </summary>
   public string ClassDisplayText =>
       !string.IsNullOrWhiteSpace(mainViewModel.PageSubtitle)
           ? mainViewModel.PageSubtitle.Trim()
           : "Advisory Class";

   public int TotalStudentCount => Accounts.Count;

   public int ReadyAccountCount => Accounts.Count(account => account.HasAccount);

   /// <summary>
   /// Math.Max keeps the count at zero or above. Ready is counted from the same collection, so it
   /// can never exceed the total.
   /// </summary>
   public int MissingAccountCount => Math.Max(0, TotalStudentCount - ReadyAccountCount);

   public string SummaryText => $"{ReadyAccountCount} of {TotalStudentCount} mobile accounts ready";

   /// <summary>
   /// Picks the singular or plural word. One missing gives "1 learner still need…", three give "3
   /// learners still need…".
   /// </summary>
   public string MissingSummaryText =>
       MissingAccountCount == 0
           ? "All advisory learners already have login details."
           : $"{MissingAccountCount} learner{(MissingAccountCount == 1 ? string.Empty : "s")} still need account details.";

   public bool HasAccounts => Accounts.Count > 0;

   public string EmptyStateText =>
       "No advisory learners loaded for " + ClassDisplayText + ". " +
       "Add learners in Official List first.";

   public int TotalParentAccountCount => ParentAccounts.Count;

   public int ReadyParentAccountCount => ParentAccounts.Count(account => account.HasAccount);

   public int MissingParentAccountCount => Math.Max(0, TotalParentAccountCount - ReadyParentAccountCount);

   public string ParentSummaryText => $"{ReadyParentAccountCount} of {TotalParentAccountCount} parent/guardian accounts ready";

   public string MissingParentSummaryText =>
       MissingParentAccountCount == 0
           ? "All advisory learners already have parent/guardian login details."
           : $"{MissingParentAccountCount} parent/guardian account{(MissingParentAccountCount == 1 ? string.Empty : "s")} still need login details.";

   public bool HasParentAccounts => ParentAccounts.Count > 0;

   public string ParentEmptyStateText =>
       "No parent/guardian accounts loaded for " + ClassDisplayText + ". " +
       "Add learners in Official List first.";

   public string HeaderCreateButtonText =>
       SelectedMobileLoginTabIndex == 1 ? "Create Parent Accounts" : "Create Accounts";

   public string HeaderCopyButtonText =>
       SelectedMobileLoginTabIndex == 1 ? "Print Details" : "Copy Details";

   /// <summary>
   /// The shared header button runs the parent command on tab 1 and the learner command otherwise.
   /// The view only sees a change through the notification raised when the tab index changes.
   /// </summary>
   public ICommand HeaderCreateCommand =>
       SelectedMobileLoginTabIndex == 1 ? CreateParentAccountsCommand : CreateAccountsCommand;

   /// <summary>
   /// On the parent tab the header's second button prints instead of copying.
   /// </summary>
   public ICommand HeaderCopyCommand =>
       SelectedMobileLoginTabIndex == 1 ? PrintParentLoginDetailsCommand : CopyLoginDetailsCommand;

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
   /// Rebuilds both row collections from the roster and attaches any saved credentials. Rows are
   /// matched to saved entries by student key, so reordering the roster keeps each learner's login.
   /// Renaming a learner or changing gender changes the key and detaches the old entry.
   /// </summary>
   public void RefreshAccounts()
   {
      // Indexes saved learner accounts by key, ignoring case. Entries with blank keys are dropped,
      // and when a key appears twice the later entry wins, because the group's Last element is
      // kept.
      var storedByKey = store.Accounts
          .Where(account => !string.IsNullOrWhiteSpace(account.StudentKey))
          .GroupBy(account => account.StudentKey, StringComparer.OrdinalIgnoreCase)
          .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
      var storedParentByKey = store.ParentAccounts
          .Where(account => !string.IsNullOrWhiteSpace(account.StudentKey))
          .GroupBy(account => account.StudentKey, StringComparer.OrdinalIgnoreCase)
          .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

      // Clearing first and re-adding every row keeps the same collection instances, which the view
      // is bound to.
      accounts.Clear();
      parentAccounts.Clear();
      // Display numbers run 1, 2, 3… over the named students only. The roster's own number is
      // passed separately as the student number.
      var number = 1;
      // Roster rows with no last name, first name or middle initial are skipped, so they get no
      // number and no account.
      foreach (var student in mainViewModel.AdvisoryStudentRows.Where(HasStudentName))
      {
          var key = BuildStudentKey(student);
          // A missing key leaves the saved entry null, and the row then starts with no
          // credentials.
          storedByKey.TryGetValue(key, out var storedAccount);
          storedParentByKey.TryGetValue(key, out var storedParentAccount);
          var studentDisplayName = BuildStudentDisplayName(student);
          var account = new AdvisoryMobileAccountRow(
              number++,
              student.Number,
              key,
              student.FirstName,
              student.LastName,
              studentDisplayName,
              student.IsFemale,
              storedAccount);
          accounts.Add(account);
          parentAccounts.Add(new AdvisoryParentMobileAccountRow(
              account.Number,
              student.Number,
              key,
              studentDisplayName,
              storedParentAccount));
      }

      // The counts and summary texts are computed properties, which adding to the collections does
      // not notify, so they are raised here after the rebuild.
      RefreshSummaryState();
      // Any rebuild may change the payloads, so the timer is asked to compare signatures again.
      QueueAutomaticExternalSync();
   }

   /// <summary>
   /// Fills in parent/guardian credentials for every learner, saves them, and tries an immediate
   /// sync, then reports whether the details were synced, kept locally with the service's message,
   /// or (on a null result) simply ready.
   /// </summary>
   [RelayCommand]
   private async Task CreateParentAccounts()
   {
      if (ParentAccounts.Count == 0)
      {
          AppMessageBox.Show(
              "No advisory learners are loaded for " + ClassDisplayText + ". " +
              "Add learners in Official List first.",
              "No Learners",
              MessageBoxImage.Warning);
          return;
      }

      // Seeded with the learners' current usernames, so a parent username never equals a
      // learner's. Parent usernames are then added as they are made, keeping them unique among
      // themselves.
      var usedUsernames = new HashSet<string>(
          Accounts
              .Select(account => account.Username)
              .Where(username => !string.IsNullOrWhiteSpace(username)),
          StringComparer.OrdinalIgnoreCase);
      foreach (var account in ParentAccounts)
      {
          // The parent name and username are rebuilt on every run from the learner's display name.
          // Only the password, PIN and creation time are kept when already set.
          account.ParentName = BuildParentDisplayName(account.StudentName);
          // With two learners named Santos the parents get parent.santos and parent.santos2, in
          // row order.
          account.Username = CreateUniqueParentUsername(account, usedUsernames);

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

      // Saving before the sync means the credentials are stored locally even if the push fails or
      // no network is available.
      SaveAccounts();
      RefreshSummaryState();
      var syncResult = await TrySyncParentMobileLoginAccountsAsync();
      if (syncResult?.IsSuccess == true)
      {
         AppMessageBox.Show(
             "Parent/guardian login details are ready and synced to the mobile app.",
             "Parent Accounts Created",
             MessageBoxImage.Information);
      }
      else if (syncResult != null)
      {
         AppMessageBox.Show(
             "Parent/guardian login details are ready locally, but they were not synced online yet.\n\n" +
             syncResult.Message,
             "Parent Accounts Created",
             MessageBoxImage.Warning);
      }
      else
      {
         AppMessageBox.Show(
             "Parent/guardian login details are ready for the advisory class.",
             "Parent Accounts Created",
             MessageBoxImage.Information);
      }
   }

   /// <summary>
   /// Creates learner credentials the same way as the parent command, and likewise saves before
   /// syncing and reports the sync outcome.
   /// </summary>
   [RelayCommand]
   private async Task CreateAccounts()
   {
      if (Accounts.Count == 0)
      {
          AppMessageBox.Show(
              "No advisory learners are loaded for " + ClassDisplayText + ". " +
              "Add learners in Official List first.",
              "No Learners",
              MessageBoxImage.Warning);
          return;
      }

      // Starts empty and regenerates every username from the names, so a rename updates the
      // username. Duplicates are numbered in row order: ana.santos, then ana.santos2.
      var usedUsernames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var account in Accounts)
      {
          account.Username = CreateUniqueUsername(account, usedUsernames);

          // Existing passwords and PINs are kept, so rerunning the command does not change
          // credentials already handed out.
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
         AppMessageBox.Show(
             "Mobile login details are ready and synced to the student mobile app.",
             "Accounts Created",
             MessageBoxImage.Information);
      }
      else if (syncResult != null)
      {
         AppMessageBox.Show(
             "Mobile login details are ready locally, but they were not synced online yet.\n\n" +
             syncResult.Message,
             "Accounts Created",
             MessageBoxImage.Warning);
      }
      else
      {
         AppMessageBox.Show(
             "Mobile login details are ready for the advisory class.",
             "Accounts Created",
             MessageBoxImage.Information);
      }
   }

   /// <summary>
   /// Copies a tab-separated table (a title line, a header line, then one line per learner) to the
   /// clipboard. Copying is refused unless every learner already has complete credentials.
   /// </summary>
   [RelayCommand]
   private void CopyLoginDetails()
   {
      if (Accounts.Count == 0)
      {
          AppMessageBox.Show(
              "There are no mobile login details to copy.",
              "Nothing To Copy",
              MessageBoxImage.Warning);
          return;
      }

      // Stops if even one row lacks an account, so the copied table is never partly blank.
      if (Accounts.Any(account => !account.HasAccount))
      {
          AppMessageBox.Show(
              "Please click Create Accounts first so every learner has a username, password, and PIN.",
              "Accounts Not Ready",
              MessageBoxImage.Warning);
          return;
      }

      var builder = new StringBuilder();
      builder.AppendLine($"CyreDor Mobile Login Details - {ClassDisplayText}");
      builder.AppendLine("No\tLearner\tUsername\tPassword\tPIN");
      foreach (var account in Accounts)
      {
          builder.AppendLine($"{account.Number}\t{account.StudentName}\t{account.Username}\t{account.Password}\t{account.Pin}");
      }

      // Clipboard access can fail, for example when another process holds it open, so any
      // exception is caught and shown as a warning.
      try
      {
          Clipboard.SetText(builder.ToString());
          AppMessageBox.Show(
              "Mobile login details were copied to the clipboard.",
              "Copied",
              MessageBoxImage.Information);
      }
      catch
      {
          AppMessageBox.Show(
              "CyreDor could not copy the mobile login details to the clipboard.",
              "Copy Failed",
              MessageBoxImage.Warning);
      }
   }

   /// <summary>
   /// Parent version of the copy: same checks, plus a parent/guardian column between learner and
   /// username.
   /// </summary>
   [RelayCommand]
   private void CopyParentLoginDetails()
   {
      if (ParentAccounts.Count == 0)
      {
          AppMessageBox.Show(
              "There are no parent/guardian mobile login details to copy.",
              "Nothing To Copy",
              MessageBoxImage.Warning);
          return;
      }

      if (ParentAccounts.Any(account => !account.HasAccount))
      {
          AppMessageBox.Show(
              "Please click Create Parent Accounts first so every guardian has a username, password, and PIN.",
              "Accounts Not Ready",
              MessageBoxImage.Warning);
          return;
      }

      var builder = new StringBuilder();
      builder.AppendLine($"CyreDor Parent/Guardian Mobile Login Details - {ClassDisplayText}");
      builder.AppendLine("No\tLearner\tParent/Guardian\tUsername\tPassword\tPIN");
      foreach (var account in ParentAccounts)
      {
          builder.AppendLine($"{account.Number}\t{account.StudentName}\t{account.ParentName}\t{account.Username}\t{account.Password}\t{account.Pin}");
      }

      try
      {
          Clipboard.SetText(builder.ToString());
          AppMessageBox.Show(
              "Parent/guardian mobile login details were copied to the clipboard.",
              "Copied",
              MessageBoxImage.Information);
      }
      catch
      {
          AppMessageBox.Show(
              "CyreDor could not copy the parent/guardian mobile login details to the clipboard.",
              "Copy Failed",
              MessageBoxImage.Warning);
      }
   }

   /// <summary>
   /// Prints parent/guardian login cards after the same readiness checks as the copy command.
   /// Cancelling the print dialog returns without a message. Any exception from the dialog, the
   /// layout or the printer is caught and shown with its message.
   /// </summary>
   [RelayCommand]
   private void PrintParentLoginDetails()
   {
      if (ParentAccounts.Count == 0)
      {
         AppMessageBox.Show(
             "There are no parent/guardian mobile login details to print.",
             "Nothing To Print",
             MessageBoxImage.Warning);
         return;
      }

      if (ParentAccounts.Any(account => !account.HasAccount))
      {
         AppMessageBox.Show(
             "Please click Create Parent Accounts first so every guardian has a username, password, and PIN.",
             "Accounts Not Ready",
             MessageBoxImage.Warning);
         return;
      }

      try
      {
         var printDialog = new PrintDialog();
         // Sets portrait A4 before the dialog opens, so it is the starting choice the user sees
         // and can change.
         if (printDialog.PrintTicket != null)
         {
            printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
         }

         if (printDialog.ShowDialog() != true)
         {
            return;
         }

         // Passes a list snapshot of the rows, so the document is built from a fixed set of rows.
         var document = CreateParentLoginDetailsPrintDocument(printDialog, ParentAccounts.ToList(), ClassDisplayText);
         printDialog.PrintDocument(document.DocumentPaginator, "CyreDor Parent Login Details");
         AppMessageBox.Show(
             "Parent/guardian login details were sent to the printer.",
             "Print Details",
             MessageBoxImage.Information);
      }
      catch (Exception ex)
      {
         AppMessageBox.Show(
             "CyreDor could not print the parent/guardian login details.\n\n" + ex.Message,
             "Print Failed",
             MessageBoxImage.Warning);
      }
   }

   /// <summary>
   /// Lays the cards out two columns by four rows per page. Unset page sizes fall back to the
   /// printable area, then to 794 by 1123 units, which is A4 at 96 units per inch.
   /// </summary>
   private static FixedDocument CreateParentLoginDetailsPrintDocument(
       PrintDialog printDialog,
       IReadOnlyList<AdvisoryParentMobileAccountRow> accounts,
       string classDisplayText)
   {
      var pageWidth = ResolvePrintDimension(printDialog.PrintTicket?.PageMediaSize?.Width, printDialog.PrintableAreaWidth, 794);
      var pageHeight = ResolvePrintDimension(printDialog.PrintTicket?.PageMediaSize?.Height, printDialog.PrintableAreaHeight, 1123);
      const double pageMargin = 34;
      const double columnGap = 14;
      const double rowGap = 12;
      // Worked example at 794 by 1123: content is 726 by 1055, so each card is (726 - 14) / 2 =
      // 356 wide and (1055 - 3 * 12) / 4 = 254.75 high. Math.Max keeps both above zero on tiny
      // pages.
      var contentWidth = Math.Max(1, pageWidth - (pageMargin * 2));
      var contentHeight = Math.Max(1, pageHeight - (pageMargin * 2));
      var cardWidth = (contentWidth - columnGap) / 2;
      var cardHeight = (contentHeight - (rowGap * 3)) / 4;

      var document = new FixedDocument();
      // The paginator's page size must match the fixed pages, or the printer receives pages sized
      // differently from the layout.
      document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

      // Steps through the rows eight at a time. 17 parents give pages starting at 0, 8 and 16, the
      // last holding a single card.
      for (var pageStart = 0; pageStart < accounts.Count; pageStart += 8)
      {
         var page = new FixedPage
         {
            Width = pageWidth,
            Height = pageHeight,
            Background = Brushes.White
         };

         var pageAccounts = accounts.Skip(pageStart).Take(8).ToList();
         for (var index = 0; index < pageAccounts.Count; index++)
         {
            // Fills left to right, then downward. Index 5 gives row 2, column 1: left = 34 + 356 +
            // 14 = 404 and top = 34 + 2 * (254.75 + 12) = 567.5 with the default size.
            var row = index / 2;
            var column = index % 2;
            var left = pageMargin + (column * (cardWidth + columnGap));
            var top = pageMargin + (row * (cardHeight + rowGap));
            var card = CreateParentLoginDetailsCard(pageAccounts[index], classDisplayText, cardWidth, cardHeight);
            FixedPage.SetLeft(card, left);
            FixedPage.SetTop(card, top);
            page.Children.Add(card);
         }

         // Lays out the page at its full size before it is wrapped and added to the document.
         page.Measure(new Size(pageWidth, pageHeight));
         page.Arrange(new Rect(new Size(pageWidth, pageHeight)));
         page.UpdateLayout();

         var pageContent = new PageContent();
         ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
         document.Pages.Add(pageContent);
      }

      return document;
   }

   /// <summary>
   /// Builds one fixed-size card: a title, learner and class, a divider, then username, password
   /// and PIN in emphasized rows, and a short sign-in note at the bottom.
   /// </summary>
   private static Border CreateParentLoginDetailsCard(
       AdvisoryParentMobileAccountRow account,
       string classDisplayText,
       double width,
       double height)
   {
      var contentPanel = new StackPanel
      {
         Margin = new Thickness(0),
         VerticalAlignment = VerticalAlignment.Stretch
      };

      contentPanel.Children.Add(new TextBlock
      {
         Text = "CyreDor Parent Login",
         FontSize = 13,
         FontWeight = FontWeights.Black,
         Foreground = BrushFromHex("#0D3A42"),
         TextAlignment = TextAlignment.Center,
         Margin = new Thickness(0, 0, 0, 8)
      });

      contentPanel.Children.Add(CreatePrintDetailRow("Learner", account.StudentName, emphasize: true));
      contentPanel.Children.Add(CreatePrintDetailRow("Class", classDisplayText));
      contentPanel.Children.Add(CreatePrintDivider());
      contentPanel.Children.Add(CreatePrintDetailRow("Username", account.Username, emphasize: true));
      contentPanel.Children.Add(CreatePrintDetailRow("Password", account.Password, emphasize: true));
      contentPanel.Children.Add(CreatePrintDetailRow("PIN", account.Pin, emphasize: true));
      contentPanel.Children.Add(new TextBlock
      {
         Text = "Use these details to sign in as Parent / Guardian in CyreDor Mobile.",
         FontSize = 9,
         Foreground = BrushFromHex("#47656A"),
         TextWrapping = TextWrapping.Wrap,
         TextAlignment = TextAlignment.Center,
         Margin = new Thickness(0, 10, 0, 0)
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
         Child = contentPanel
      };
   }

   /// <summary>
   /// Two-column row: a fixed 72-unit label column and a value column that takes the rest and
   /// wraps. A blank value prints as "-" so an empty field is still visible on the card.
   /// </summary>
   private static FrameworkElement CreatePrintDetailRow(string label, string value, bool emphasize = false)
   {
      var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

      var labelBlock = new TextBlock
      {
         Text = label,
         FontSize = 9.5,
         FontWeight = FontWeights.Bold,
         Foreground = BrushFromHex("#5D7378"),
         VerticalAlignment = VerticalAlignment.Center
      };
      Grid.SetColumn(labelBlock, 0);

      var valueBlock = new TextBlock
      {
         Text = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim(),
         FontSize = emphasize ? 11 : 10,
         FontWeight = emphasize ? FontWeights.Bold : FontWeights.SemiBold,
         Foreground = BrushFromHex("#10272D"),
         TextWrapping = TextWrapping.Wrap,
         VerticalAlignment = VerticalAlignment.Center
      };
      Grid.SetColumn(valueBlock, 1);

      grid.Children.Add(labelBlock);
      grid.Children.Add(valueBlock);
      return grid;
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
   /// Picks the first usable size: the preferred value if present, not NaN and positive, else the
   /// fallback under the same test, else the default.
   /// </summary>
   private static double ResolvePrintDimension(double? preferred, double fallback, double defaultValue)
   {
      if (preferred.HasValue && !double.IsNaN(preferred.Value) && preferred.Value > 0)
      {
         return preferred.Value;
      }

      if (!double.IsNaN(fallback) && fallback > 0)
      {
         return fallback;
      }

      return defaultValue;
   }

   /// <summary>
   /// Frozen brushes cannot be changed afterwards, which lets WPF share them freely. A fresh brush
   /// is parsed on each call.
   /// </summary>
   private static Brush BrushFromHex(string hex)
   {
      var color = (Color)ColorConverter.ConvertFromString(hex);
      var brush = new SolidColorBrush(color);
      brush.Freeze();
      return brush;
   }

   /// <summary>
   /// Replaces both saved lists with the current rows, so the store always mirrors the displayed
   /// roster. A learner removed from the roster drops out of the store at the next save.
   /// </summary>
   private void SaveAccounts()
   {
      store.ClassName = ClassDisplayText;
      store.UpdatedAtUtc = DateTime.UtcNow;
      store.Accounts = Accounts
          .Select(account => new AdvisoryMobileAccountStoreRow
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
          .Select(account => new AdvisoryParentMobileAccountStoreRow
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

      AdvisoryMobileAccountStoreService.SaveForCurrentUser(store);
      // A save can change either payload, so the timer is flagged to compare signatures.
      QueueAutomaticExternalSync();
   }

   /// <summary>
   /// Manual student push. It returns a failure result, instead of throwing, when any row is
   /// incomplete, when sync is not configured, or when no network is reported, and otherwise
   /// returns the service's result.
   /// </summary>
   private async Task<ExternalSyncResult?> TrySyncStudentMobileLoginAccountsAsync()
   {
      if (Accounts.Any(account => !account.HasAccount))
      {
         return ExternalSyncResult.Fail(
             "Every learner must have a username, password, and PIN before syncing to the student mobile app.");
      }

      var status = ExternalSyncService.GetStatus();
      if (!status.IsConfigured)
      {
         return ExternalSyncResult.Fail(
             "Student mobile app sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to " +
             "%AppData%\\CyreDor\\activation-config.json.");
      }

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
         return ExternalSyncResult.Fail(
             "No internet connection is available. CyreDor will keep the login details locally until you sync again.");
      }

      var payload = BuildStudentMobileLoginSyncPayload();
      var result = await ExternalSyncService.SyncStudentMobileLoginAccountsAsync(payload);
      if (result.IsSuccess)
      {
         // The signature is only updated on success, so a failed manual sync leaves the timer free
         // to retry. The pending flag stays set: the timer still compares the other list and any
         // change queued during the await.
         lastStudentExternalSyncSignature = BuildExternalPayloadSignature(payload);
         externalAutoSyncPending = true;
      }

      return result;
   }

   /// <summary>
   /// Public entry point. An empty roster counts as success without contacting the service.
   /// ConfigureAwait(false) lets the continuation run off the UI thread, and only the null fallback
   /// runs after it.
   /// </summary>
   public async Task<ExternalSyncResult> SyncStudentMobileLoginAccountsToCloudAsync()
   {
      if (Accounts.Count == 0)
      {
         return ExternalSyncResult.Success("No student mobile login accounts to sync.");
      }

      return await TrySyncStudentMobileLoginAccountsAsync().ConfigureAwait(false)
         ?? ExternalSyncResult.Fail("Student mobile login account sync could not be started.");
   }

   /// <summary>
   /// Parent counterpart of the student push, with the same three checks. Success records the
   /// parent signature and leaves the timer flagged, as for learners.
   /// </summary>
   private async Task<ExternalSyncResult?> TrySyncParentMobileLoginAccountsAsync()
   {
      if (ParentAccounts.Any(account => !account.HasAccount))
      {
         return ExternalSyncResult.Fail(
             "Every parent/guardian must have a username, password, and PIN before syncing to the mobile app.");
      }

      var status = ExternalSyncService.GetStatus();
      if (!status.IsConfigured)
      {
         return ExternalSyncResult.Fail(
             "Parent/guardian mobile app sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to " +
             "%AppData%\\CyreDor\\activation-config.json.");
      }

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
         return ExternalSyncResult.Fail(
             "No internet connection is available. CyreDor will keep the parent/guardian login details locally until you sync again.");
      }

      var payload = BuildParentMobileLoginSyncPayload();
      var result = await ExternalSyncService.SyncParentMobileLoginAccountsAsync(payload);
      if (result.IsSuccess)
      {
         lastParentExternalSyncSignature = BuildExternalPayloadSignature(payload);
         externalAutoSyncPending = true;
      }

      return result;
   }

   public async Task<ExternalSyncResult> SyncParentMobileLoginAccountsToCloudAsync()
   {
      if (ParentAccounts.Count == 0)
      {
         return ExternalSyncResult.Success("No parent/guardian mobile login accounts to sync.");
      }

      return await TrySyncParentMobileLoginAccountsAsync().ConfigureAwait(false)
         ?? ExternalSyncResult.Fail("Parent/guardian mobile login account sync could not be started.");
   }

   /// <summary>
   /// Called after every save and roster refresh. It flags work and bumps the version seen by a
   /// timer run that may be awaiting.
   /// </summary>
   private void QueueAutomaticExternalSync()
   {
      externalAutoSyncPending = true;
      externalAutoSyncVersion++;
   }

   /// <summary>
   /// async void is needed to match the timer's event signature. Errors are not caught here, so
   /// they surface on the dispatcher.
   /// </summary>
   private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
   {
      await TryRunAutomaticExternalSyncAsync();
   }

   /// <summary>
   /// Background push. It returns early unless a sync is pending, no run is active, at least one
   /// list is complete, the network is up and sync is configured. It then pushes only the lists
   /// whose signature changed since the last success.
   /// </summary>
   private async Task TryRunAutomaticExternalSyncAsync()
   {
      if (!externalAutoSyncPending || externalAutoSyncInProgress)
      {
          return;
      }

      // A list counts only when it is non-empty and every row has credentials. An incomplete list
      // is never pushed automatically.
      var hasStudentLoginAccounts = Accounts.Count > 0 && Accounts.All(account => account.HasAccount);
      var hasParentLoginAccounts = ParentAccounts.Count > 0 && ParentAccounts.All(account => account.HasAccount);
      if (!hasStudentLoginAccounts && !hasParentLoginAccounts)
      {
          return;
      }

      if (!NetworkInterface.GetIsNetworkAvailable())
      {
          return;
      }

      var status = ExternalSyncService.GetStatus();
      if (!status.IsConfigured)
      {
          return;
      }

      var observedVersion = externalAutoSyncVersion;
      var studentPayload = hasStudentLoginAccounts ? BuildStudentMobileLoginSyncPayload() : null;
      var parentPayload = hasParentLoginAccounts ? BuildParentMobileLoginSyncPayload() : null;
      // A list that is not pushed reuses its last signature, so it compares equal and is skipped.
      var studentSignature = studentPayload == null ? lastStudentExternalSyncSignature : BuildExternalPayloadSignature(studentPayload);
      var parentSignature = parentPayload == null ? lastParentExternalSyncSignature : BuildExternalPayloadSignature(parentPayload);
      var needsStudentSync = studentPayload != null && !string.Equals(studentSignature, lastStudentExternalSyncSignature, StringComparison.Ordinal);
      var needsParentSync = parentPayload != null && !string.Equals(parentSignature, lastParentExternalSyncSignature, StringComparison.Ordinal);
      // Nothing changed since the last success, so the flag is cleared and ticks stay idle until
      // the next queue call.
      if (!needsStudentSync && !needsParentSync)
      {
          externalAutoSyncPending = false;
          return;
      }

      externalAutoSyncInProgress = true;
      // A list that needed no push already counts as synced, so only a real failure keeps the
      // pending flag set.
      var studentSynced = !needsStudentSync;
      var parentSynced = !needsParentSync;
      try
      {
          if (needsStudentSync && studentPayload != null)
          {
              var result = await ExternalSyncService.SyncStudentMobileLoginAccountsAsync(studentPayload);
              if (result.IsSuccess)
              {
                  lastStudentExternalSyncSignature = studentSignature;
                  studentSynced = true;
              }
          }

          if (needsParentSync && parentPayload != null)
          {
              var result = await ExternalSyncService.SyncParentMobileLoginAccountsAsync(parentPayload);
              if (result.IsSuccess)
              {
                  lastParentExternalSyncSignature = parentSignature;
                  parentSynced = true;
              }
          }

          // Stays pending when either push failed or a change was queued during the awaits.
          externalAutoSyncPending = !studentSynced || !parentSynced || observedVersion != externalAutoSyncVersion;
      }
      finally
      {
          externalAutoSyncInProgress = false;
      }
   }

   /// <summary>
   /// Parent payload: the teacher, the class text and one entry per parent row, with username,
   /// password and PIN trimmed.
   /// </summary>
   private ExternalParentMobileLoginSyncPayload BuildParentMobileLoginSyncPayload()
   {
      var teacher = BuildExternalTeacher();

      return new ExternalParentMobileLoginSyncPayload
      {
         Teacher = teacher,
         ClassInfo = new ExternalSyncClassInfo
         {
            GradeSection = ClassDisplayText
         },
         Accounts = ParentAccounts
             .Select(account => new ExternalParentMobileLoginAccount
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
   /// Learner payload: the same teacher and class data, plus first and last name and gender text
   /// for each learner.
   /// </summary>
   private ExternalStudentMobileLoginSyncPayload BuildStudentMobileLoginSyncPayload()
   {
      var teacher = BuildExternalTeacher();

      return new ExternalStudentMobileLoginSyncPayload
      {
         Teacher = teacher,
         ClassInfo = new ExternalSyncClassInfo
         {
            GradeSection = ClassDisplayText
         },
         Accounts = Accounts
             .Select(account => new ExternalStudentMobileLoginAccount
             {
                Number = account.StudentNumber,
                StudentKey = account.StudentKey,
                StudentName = account.StudentName,
                FirstName = account.FirstName,
                LastName = account.LastName,
                Gender = account.GenderText,
                Username = account.Username.Trim(),
                Password = account.Password.Trim(),
                Pin = account.Pin.Trim()
             })
             .ToList()
      };
   }

    /// <summary>
    /// Each field takes the first non-blank value. Username and email prefer the logged-in user
    /// over the registered user, and the name prefers the registered user.
    /// </summary>
    private static ExternalSyncTeacher BuildExternalTeacher()
    {
        var currentUser = LoginSecurityService.CurrentUser;
        var registeredUser = RegistrationService.LoadRegisteredUser();

        return new ExternalSyncTeacher
        {
           Username = FirstNonWhiteSpace(currentUser?.Username, registeredUser?.Username),
           Email = FirstNonWhiteSpace(currentUser?.EmailAddress, registeredUser?.EmailAddress),
           Name = FirstNonWhiteSpace(
                BuildTeacherName(registeredUser?.FirstName, registeredUser?.MiddleInitial, registeredUser?.LastName),
                BuildTeacherName(currentUser?.FirstName, currentUser?.MiddleInitial, currentUser?.LastName))
        };
    }

    /// <summary>
    /// Joins teacher fields, class text, the account count, then each account's number, key, name
    /// and credentials with '|' and ',' separators. Two payloads compare equal exactly when these
    /// pieces match.
    /// </summary>
    private static string BuildExternalPayloadSignature(ExternalStudentMobileLoginSyncPayload payload)
    {
        var builder = new StringBuilder();
        builder.Append(payload.Teacher.Username).Append('|')
            .Append(payload.Teacher.Email).Append('|')
            .Append(payload.Teacher.Name).Append('|')
            .Append(payload.ClassInfo.GradeSection).Append('|')
            .Append(payload.Accounts.Count);
        foreach (var account in payload.Accounts)
        {
            builder.Append('|')
                .Append(account.Number).Append(',')
                .Append(account.StudentKey).Append(',')
                .Append(account.StudentName).Append(',')
                .Append(account.Username).Append(',')
                .Append(account.Password).Append(',')
                .Append(account.Pin);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Same layout as the learner signature, with the parent name added after the student name.
    /// </summary>
    private static string BuildExternalPayloadSignature(ExternalParentMobileLoginSyncPayload payload)
    {
        var builder = new StringBuilder();
        builder.Append(payload.Teacher.Username).Append('|')
            .Append(payload.Teacher.Email).Append('|')
            .Append(payload.Teacher.Name).Append('|')
            .Append(payload.ClassInfo.GradeSection).Append('|')
            .Append(payload.Accounts.Count);
        foreach (var account in payload.Accounts)
        {
            builder.Append('|')
                .Append(account.Number).Append(',')
                .Append(account.StudentKey).Append(',')
                .Append(account.StudentName).Append(',')
                .Append(account.ParentName).Append(',')
                .Append(account.Username).Append(',')
                .Append(account.Password).Append(',')
                .Append(account.Pin);
        }

        return builder.ToString();
    }

   /// <summary>
   /// The summary properties are computed from the collections and the subtitle, so each one is
   /// raised by name after any change to the rows.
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
   /// Rebuilds the rows when the subtitle, grade, section or student list version of the main view
   /// model changes. Other property changes are ignored.
   /// </summary>
   private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      if (e.PropertyName is nameof(MainViewModel.PageSubtitle)
          or nameof(MainViewModel.GradeLevel)
          or nameof(MainViewModel.SectionName)
          or nameof(MainViewModel.StudentListVersion))
      {
         RefreshAccounts();
      }
   }

   /// <summary>
   /// Builds first.last from sanitized name tokens, for example "María" and "Dela Cruz" give
   /// maria.delacruz. A token equal to "account" makes it derive the name from the display name
   /// instead. Clashes in the shared set get 2, 3… appended.
   /// </summary>
   private string CreateUniqueUsername(AdvisoryMobileAccountRow account, ISet<string> usedUsernames)
   {
      var firstToken = CreateSafeToken(account.FirstName);
      var lastToken = CreateSafeToken(account.LastName);
      var baseUsername = firstToken + "." + lastToken;

      if (string.Equals(firstToken, "account", StringComparison.Ordinal)
          || string.Equals(lastToken, "account", StringComparison.Ordinal))
      {
         baseUsername = CreateUsernameFromDisplayName(account.StudentName);
      }

      var candidate = baseUsername;
      var duplicateNumber = 2;
      // ISet.Add returns false for a name already taken, so the loop keeps numbering until one is
      // free, then leaves it claimed in the set.
      while (!usedUsernames.Add(candidate))
      {
         candidate = $"{baseUsername}{duplicateNumber++}";
      }

      return candidate;
   }

   /// <summary>
   /// Uses only the learner's surname: "Santos, Ana B." gives parent.santos. Clashes with learner
   /// or earlier parent usernames get 2, 3… appended.
   /// </summary>
   private string CreateUniqueParentUsername(AdvisoryParentMobileAccountRow account, ISet<string> usedUsernames)
   {
      var lastNameToken = CreateLastNameTokenFromDisplayName(account.StudentName);
      var baseUsername = "parent." + lastNameToken;
      var candidate = baseUsername;
      var duplicateNumber = 2;
      while (!usedUsernames.Add(candidate))
      {
         candidate = $"{baseUsername}{duplicateNumber++}";
      }

      return candidate;
   }

   private static string BuildParentDisplayName(string studentName)
   {
      return ("Parent/Guardian of " + studentName).Trim();
   }

   /// <summary>
   /// Split with a limit of 2 always yields at least one part. Without a comma that part is the
   /// whole name, so "Ana Santos" gives anasantos. The space-split path runs only when the text
   /// before the first comma is blank.
   /// </summary>
   private static string CreateLastNameTokenFromDisplayName(string studentName)
   {
      var commaParts = studentName.Split(',', 2, StringSplitOptions.TrimEntries);
      if (commaParts.Length >= 1 && !string.IsNullOrWhiteSpace(commaParts[0]))
      {
         return CreateSafeToken(commaParts[0]);
      }

      var tokens = studentName
          .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .Where(part => !string.IsNullOrWhiteSpace(part))
          .ToArray();
      if (tokens.Length > 0)
      {
         return CreateSafeToken(tokens[^1]);
      }

      return "parent";
   }

    /// <summary>
    /// With a comma, the text after it is the first name: "Santos, Ana B." gives ana.santos.
    /// Otherwise the first and last space-separated words are used, and a single word becomes just
    /// its token, for example "Ana" gives ana.
    /// </summary>
    private static string CreateUsernameFromDisplayName(string studentName)
    {
        var commaParts = studentName.Split(',', 2, StringSplitOptions.TrimEntries);
        if (commaParts.Length == 2)
        {
            var lastToken = CreateSafeToken(commaParts[0]);
            var firstToken = CreateSafeToken(RemoveLikelyMiddleInitial(commaParts[1]));
            return firstToken + "." + lastToken;
        }

        var tokens = studentName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        if (tokens.Length >= 2)
        {
            return CreateSafeToken(tokens[0]) + "." + CreateSafeToken(tokens[^1]);
        }

        return CreateSafeToken(studentName);
    }

   /// <summary>
   /// Drops a final one-letter word, with or without a dot, when more than one word is present:
   /// "Ana Marie B." gives "Ana Marie". A lone "B" is kept.
   /// </summary>
   private static string RemoveLikelyMiddleInitial(string firstName)
   {
      var parts = firstName
          .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .ToList();

      if (parts.Count > 1)
      {
         var lastPart = parts[^1].Trim().TrimEnd('.');
         if (lastPart.Length == 1 && lastPart.All(char.IsLetter))
         {
            parts.RemoveAt(parts.Count - 1);
         }
      }

      return string.Join(" ", parts);
   }

   /// <summary>
   /// Gives a fixed "GS" prefix plus six symbols drawn with a cryptographic random number
   /// generator, eight characters in all.
   /// </summary>
   private static string GeneratePassword()
   {
      var builder = new StringBuilder("GS");
      for (var i = 0; i < 6; i++)
      {
         builder.Append(PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)]);
      }

      return builder.ToString();
   }

   private static string GeneratePin()
   {
      // Draws 0 to 999,999 and zero-pads it to six digits, so 42 becomes "000042".
      return RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// FormD splits accented letters into a base letter and combining marks, and the marks are
   /// dropped. Only letters and digits are kept, in lowercase: "Dela Cruz-Ñ" gives delacruzn. A
   /// null or fully stripped value becomes "account".
   /// </summary>
   private static string CreateSafeToken(string? value)
   {
      var normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
      var builder = new StringBuilder();
      foreach (var character in normalized)
      {
         var category = CharUnicodeInfo.GetUnicodeCategory(character);
         if (category == UnicodeCategory.NonSpacingMark)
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
    /// Trims every candidate and returns the first non-blank one, or an empty string when none is
    /// usable.
    /// </summary>
    private static string FirstNonWhiteSpace(params string?[] values)
    {
        return values
            .Select(value => value?.Trim() ?? string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// "Ana", "b.", "Reyes" gives "Ana b. Reyes". With all parts null the result is the empty
    /// string after the outer Trim.
    /// </summary>
    private static string BuildTeacherName(string? firstName, string? middleInitial, string? lastName)
    {
        var middle = string.IsNullOrWhiteSpace(middleInitial) ? string.Empty : " " + middleInitial.Trim().TrimEnd('.') + ".";
        return (firstName?.Trim() + middle + " " + lastName?.Trim()).Trim();
    }

    /// <summary>
    /// A row counts as a learner if any one of last name, first name or middle initial is
    /// non-blank.
    /// </summary>
    private static bool HasStudentName(ClassAdvisoryStudentRow student)
    {
        return !string.IsNullOrWhiteSpace(student.LastName)
            || !string.IsNullOrWhiteSpace(student.FirstName)
            || !string.IsNullOrWhiteSpace(student.MiddleInitial);
    }

   /// <summary>
   /// Key format is gender|last|first|middle, using sanitized tokens: female, "Dela Cruz", "María",
   /// "B." gives female|delacruz|maria|b. An empty part becomes "account" in the key.
   /// </summary>
   private static string BuildStudentKey(ClassAdvisoryStudentRow student)
   {
      var gender = student.IsFemale ? "female" : "male";
      return string.Join("|", gender, CreateSafeToken(student.LastName), CreateSafeToken(student.FirstName), CreateSafeToken(student.MiddleInitial));
   }

   /// <summary>
   /// Gives "Last, First M.". Trimming spaces and commas tidies missing parts: only a first name
   /// "Ana" gives "Ana". A name that is still blank becomes "Learner".
   /// </summary>
   private static string BuildStudentDisplayName(ClassAdvisoryStudentRow student)
   {
      var middle = string.IsNullOrWhiteSpace(student.MiddleInitial) ? string.Empty : " " + student.MiddleInitial.Trim().TrimEnd('.') + ".";
      var displayName = (student.LastName.Trim() + ", " + student.FirstName.Trim() + middle)
          .Trim(' ', ',');
      return string.IsNullOrWhiteSpace(displayName) ? "Learner" : displayName;
   }
}
