/*
 * Backs an events and calendar screen. A private list of schedule items is seeded at construction
 * and edited through a shared add/edit popup. After every change, RefreshCollections projects the
 * list into the filtered, paged, archived, upcoming, today and selected-date collections the view
 * binds to, first recomputing each item's status from today's date so finished items move to the
 * archive without being edited. Edits, removals, school-year changes and refresh requests only
 * mark an upload as pending; a dispatcher timer later builds a payload and sends it through
 * ExternalSyncService, skipping it when its JSON matches the last successful upload.
 * SyncToCloudAsync does the same on demand and shares the in-progress flag and revision counter
 * with the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// Property setters here do more than store. Many rebuild the projected collections or clear a
    /// form error flag. SetProperty only reports a change when the value actually differs, so
    /// assigning the current value again triggers none of these side effects.
    /// </summary>
    public class EventsViewModel : ObservableObject
    {
        /// <summary>
        /// These are only the offered choices. The selected year does not filter entries in
        /// RefreshCollections; it is only copied, trimmed, into the sync payload.
        /// </summary>
        public ObservableCollection<string> SchoolYearOptions { get; } = new()
        {
            "2026-2027",
            "2025-2026"
        };

        /// <summary>
        /// Master list of every entry, active and archived. All public collections are rebuilt from
        /// it, so additions, removals and in-place edits show up only after RefreshCollections
        /// runs.
        /// </summary>
        private readonly ObservableCollection<EventScheduleItem> _entries = new();
        /// <summary>
        /// Nullable so a date picker can clear it; every reader falls back to today when it is
        /// null.
        /// </summary>
        private DateTime? _selectedDate = DateTime.Today;
        private string _searchText = string.Empty;
        private string _selectedSchoolYear = "2026-2027";
        /// <summary>
        /// The strings "All Types" and "All Classes" switch their filter off in RefreshCollections,
        /// so they must stay identical to the corresponding entries of EventTypeFilterOptions and
        /// ClassFilterOptions.
        /// </summary>
        private string _selectedEventTypeFilter = "All Types";
        private string _selectedClassFilter = "All Classes";
        private string _selectedViewOption = "Calendar View";
        /// <summary>
        /// Default entry type for the form; OpenAddEventPopup replaces it with the first
        /// EntryTypeOptions value on every open.
        /// </summary>
        private string _selectedEntryType = "Activity";
        private string _newItemTitle = string.Empty;
        private string _newItemNotes = string.Empty;
        /// <summary>
        /// Form defaults; OpenAddEventPopup and OpenEditEventPopup overwrite all of these each time
        /// the popup opens.
        /// </summary>
        private string _newItemClassSection = "School-wide";
        /// <summary>
        /// The initial start time includes a meridiem, while the popups reset it to a bare time.
        /// BuildTimeDisplay accepts both shapes because it drops a trailing AM or PM before
        /// appending the separate meridiem field.
        /// </summary>
        private string _newItemTime = "09:00 AM";
        private string _newItemEndTime = "10:00 AM";
        /// <summary>
        /// The meridiem is kept apart from the time text and joined back to it by BuildTimeDisplay
        /// on save.
        /// </summary>
        private string _newItemStartMeridiem = "AM";
        private string _newItemEndMeridiem = "AM";
        private string _newItemVenue = "Main Campus";
        /// <summary>
        /// Both form dates start at today; the add popup replaces them with the selected calendar
        /// date.
        /// </summary>
        private DateTime? _newItemStartDate = DateTime.Today;
        private DateTime? _newItemEndDate = DateTime.Today;
        /// <summary>
        /// Popup visibility flags bound by the view; the three popups are opened and closed
        /// independently of each other.
        /// </summary>
        private bool _isAddEventPopupOpen;
        private bool _isUpcomingEventsPopupOpen;
        private bool _isArchiveEventsPopupOpen;
        /// <summary>
        /// Per-field error flags. ValidateNewEventForm sets them, each field's setter clears its
        /// own flag as soon as the user edits that field, and ResetNewEventValidation clears them
        /// all.
        /// </summary>
        private bool _hasNewEventTitleError;
        private bool _hasNewEventTypeError;
        private bool _hasNewEventDateError;
        private bool _hasNewEventTimeError;
        private bool _hasNewEventClassError;
        private bool _hasNewEventVenueError;
        private string _newEventValidationSummary = string.Empty;
        private EventScheduleItem? _selectedEvent;
        /// <summary>
        /// _editingEvent holds the live list item being edited, or null while adding, and
        /// SaveNewEvent writes straight into it. _isEditingEvent drives the popup title, subtitle
        /// and button text, and every method that changes one of these two fields also changes the
        /// other.
        /// </summary>
        private EventScheduleItem? _editingEvent;
        private bool _isEditingEvent;
        /// <summary>
        /// One-based page index into FilteredEvents; UpdatePagedFilteredEvents clamps it into
        /// 1..TotalPages whenever the page contents are rebuilt.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Items per page; TotalPages, PagedEventsSummary and UpdatePagedFilteredEvents all derive
        /// from it.
        /// </summary>
        private static readonly int PageSize = 4;
        /// <summary>
        /// Maps each calendar day to the type of the first filtered entry covering it.
        /// RefreshCollections replaces the whole dictionary rather than editing it, then raises a
        /// change for CalendarDateTypes.
        /// </summary>
        private IReadOnlyDictionary<DateTime, string> _calendarDateTypes = new Dictionary<DateTime, string>();
        /// <summary>
        /// JSON of the last payload that uploaded successfully. It stays empty until the first
        /// success, so the first automatic attempt never matches it.
        /// </summary>
        private string lastExternalSyncSignature = string.Empty;
        /// <summary>
        /// Delay between timer ticks. After a change is queued, the next automatic attempt comes on
        /// the following tick.
        /// </summary>
        private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);
        private readonly System.Windows.Threading.DispatcherTimer externalAutoSyncTimer;
        /// <summary>
        /// Set when something may need uploading. It is cleared only when the current payload is
        /// known to be uploaded already.
        /// </summary>
        private bool externalAutoSyncPending;
        /// <summary>
        /// Prevents overlapping uploads. Both the timer path and SyncToCloudAsync refuse to start
        /// while it is set, and each clears it in a finally block.
        /// </summary>
        private bool externalAutoSyncInProgress;
        /// <summary>
        /// Bumped on every queue request. An upload captures it before sending; if it has moved by
        /// the time the upload succeeds, a newer change arrived mid-flight, so pending stays true
        /// and the next tick sends again.
        /// </summary>
        private int externalAutoSyncRevision;

        /// <summary>
        /// Exposes the dictionary rebuilt by RefreshCollections; the view reads it after the
        /// CalendarDateTypes change notification.
        /// </summary>
        public IReadOnlyDictionary<DateTime, string> CalendarDateTypes => _calendarDateTypes;

        /// <summary>
        /// Filter choices. "Event" is offered here but not in EntryTypeOptions, and every seeded
        /// entry uses that type.
        /// </summary>
        public ObservableCollection<string> EventTypeFilterOptions { get; } = new()
        {
            "All Types",
            "Activity",
            "Meeting",
            "Exam",
            "Event"
        };

        /// <summary>
        /// Compared by exact, case-insensitive equality against each entry's ClassSection, not by
        /// substring.
        /// </summary>
        public ObservableCollection<string> ClassFilterOptions { get; } = new()
        {
            "All Classes",
            "School-wide",
            "Teachers",
            "Grade 7 - 9",
            "Grade 8",
            "Grade 9"
        };

        public ObservableCollection<string> ViewOptions { get; } = new()
        {
            "Calendar View",
            "List View"
        };

        /// <summary>
        /// Types offered when adding or editing; OpenAddEventPopup starts with the first one.
        /// </summary>
        public ObservableCollection<string> EntryTypeOptions { get; } = new()
        {
            "Activity",
            "Meeting",
            "Exam"
        };

        public ObservableCollection<string> AmPmOptions { get; } = new()
        {
            "AM",
            "PM"
        };

        /// <summary>
        /// FilteredEvents holds the search-, type- and class-filtered active entries sorted by date
        /// then time; PagedFilteredEvents is the current page of it.
        /// </summary>
        public ObservableCollection<EventScheduleItem> FilteredEvents { get; } = new();
        public ObservableCollection<EventScheduleItem> PagedFilteredEvents { get; } = new();
        /// <summary>
        /// UpcomingEvents, UpcomingMonthEvents, TodayEvents and SelectedDateEvents ignore the
        /// search and filter settings and draw from all non-archived entries.
        /// </summary>
        public ObservableCollection<EventScheduleItem> UpcomingEvents { get; } = new();
        public ObservableCollection<EventScheduleItem> UpcomingMonthEvents { get; } = new();
        /// <summary>
        /// Entries whose status is Done, most recently ended first; search and filters do not apply
        /// here either.
        /// </summary>
        public ObservableCollection<EventScheduleItem> ArchivedEvents { get; } = new();
        public ObservableCollection<EventScheduleItem> TodayEvents { get; } = new();
        public ObservableCollection<EventScheduleItem> SelectedDateEvents { get; } = new();

        /// <summary>
        /// Every command is created once in the constructor. Only the two page commands have a
        /// can-execute check, and UpdatePagedFilteredEvents re-queries it.
        /// </summary>
        public IRelayCommand AddEntryCommand { get; }
        public IRelayCommand SaveNewEventCommand { get; }
        public IRelayCommand CancelNewEventCommand { get; }
        public IRelayCommand OpenUpcomingEventsPopupCommand { get; }
        public IRelayCommand CloseUpcomingEventsPopupCommand { get; }
        public IRelayCommand OpenArchiveEventsPopupCommand { get; }
        public IRelayCommand CloseArchiveEventsPopupCommand { get; }
        public IRelayCommand RefreshEventsCommand { get; }
        public IRelayCommand PreviousMonthCommand { get; }
        public IRelayCommand NextMonthCommand { get; }
        public IRelayCommand JumpToTodayCommand { get; }
        public IRelayCommand PreviousPageCommand { get; }
        public IRelayCommand NextPageCommand { get; }
        public IRelayCommand<EventScheduleItem> RemoveEntryCommand { get; }
        public IRelayCommand<EventScheduleItem> SelectEventCommand { get; }
        public IRelayCommand<EventScheduleItem> EditEntryCommand { get; }

        public string PageTitle => "Events & Activities";
        public string PageSubtitle => "Manage school events, exams, meetings and activities for the school year.";
        /// <summary>
        /// Popup text switches between add and edit wording from _isEditingEvent. Because these are
        /// computed properties, every place that changes that flag raises their change
        /// notifications by hand.
        /// </summary>
        public string EventPopupTitle => _isEditingEvent ? "Edit Event" : "Create New Event";
        public string EventPopupSubtitle => _isEditingEvent ? "Update event details for announcements, calendar display, and notifications." : "Add event details for announcements, calendar display, and notifications.";
        public string EventPopupSaveButtonText => _isEditingEvent ? "Save Changes" : "Save Event";
        /// <summary>
        /// Both labels use the current culture's month names and fall back to today when no date is
        /// selected.
        /// </summary>
        public string SelectedDateLabel => (SelectedDate ?? DateTime.Today).ToString("MMMM dd, yyyy");
        public string CurrentMonthLabel => (SelectedDate ?? DateTime.Today).ToString("MMMM yyyy");
        public int CurrentPage => _currentPage;
        /// <summary>
        /// Never less than one, so an empty list still reports page 1 of 1. For 9 filtered events
        /// it is ceil(9 / 4.0) = 3.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(FilteredEvents.Count / (double)PageSize));
        public bool HasPreviousPage => CurrentPage > 1;
        public bool HasNextPage => CurrentPage < TotalPages;
        /// <summary>
        /// Gives the one-based item range of the current page. With 9 events, page 2 shows "Showing
        /// 5-8 of 9" and page 3 shows "Showing 9-9 of 9", because the upper bound is capped at the
        /// count.
        /// </summary>
        public string PagedEventsSummary =>
            FilteredEvents.Count == 0
                ? "Showing 0 of 0 event(s)"
                : $"Showing {(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, FilteredEvents.Count)} of {FilteredEvents.Count} event(s)";

        /// <summary>
        /// Changing the date rebuilds every collection. It then selects the first event covering
        /// the new date, or clears the selection, overriding the fallback choice RefreshCollections
        /// just made.
        /// </summary>
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (SetProperty(ref _selectedDate, value))
                {
                    OnPropertyChanged(nameof(SelectedDateLabel));
                    OnPropertyChanged(nameof(CurrentMonthLabel));
                    // The page is not reset because the date feeds only the calendar and
                    // selected-date views, not FilteredEvents.
                    RefreshCollections();

                    if (SelectedDateEvents.Count > 0)
                    {
                        SelectedEvent = SelectedDateEvents[0];
                    }
                    else
                    {
                        SelectedEvent = null;
                    }
                }
            }
        }

        /// <summary>
        /// Both meridiem setters clear the shared time error flag and notify their pair of boolean
        /// properties so bound toggles stay in step.
        /// </summary>
        public string NewItemStartMeridiem
        {
            get => _newItemStartMeridiem;
            set
            {
                if (SetProperty(ref _newItemStartMeridiem, value))
                {
                    HasNewEventTimeError = false;
                    OnPropertyChanged(nameof(IsStartAm));
                    OnPropertyChanged(nameof(IsStartPm));
                }
            }
        }

        public string NewItemEndMeridiem
        {
            get => _newItemEndMeridiem;
            set
            {
                if (SetProperty(ref _newItemEndMeridiem, value))
                {
                    HasNewEventTimeError = false;
                    OnPropertyChanged(nameof(IsEndAm));
                    OnPropertyChanged(nameof(IsEndPm));
                }
            }
        }

        /// <summary>
        /// Adapter for a pair of radio buttons. Only a true assignment writes, so the false sent to
        /// the unchecked button cannot overwrite the choice made by the checked one.
        /// </summary>
        public bool IsStartAm
        {
            get => string.Equals(NewItemStartMeridiem, "AM", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                    NewItemStartMeridiem = "AM";
            }
        }

        public bool IsStartPm
        {
            get => string.Equals(NewItemStartMeridiem, "PM", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                    NewItemStartMeridiem = "PM";
            }
        }

        /// <summary>
        /// End-time counterpart of the start pair. Each pair reads one backing meridiem, so exactly
        /// one of the two is true while the value is "AM" or "PM", and both are false for anything
        /// else.
        /// </summary>
        public bool IsEndAm
        {
            get => string.Equals(NewItemEndMeridiem, "AM", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                    NewItemEndMeridiem = "AM";
            }
        }

        public bool IsEndPm
        {
            get => string.Equals(NewItemEndMeridiem, "PM", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                    NewItemEndMeridiem = "PM";
            }
        }

        /// <summary>
        /// Search and filter inputs reset to the first page, because the old page number may not
        /// exist in the new result set.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    RefreshCollections(resetToFirstPage: true);
                }
            }
        }

        /// <summary>
        /// Also queues an upload, since SchoolYear is part of the payload and a different year
        /// changes its signature.
        /// </summary>
        public string SelectedSchoolYear
        {
            get => _selectedSchoolYear;
            set
            {
                if (SetProperty(ref _selectedSchoolYear, value))
                {
                    RefreshCollections(resetToFirstPage: true);
                    QueueAutomaticExternalSync();
                }
            }
        }

        public string SelectedEventTypeFilter
        {
            get => _selectedEventTypeFilter;
            set
            {
                if (SetProperty(ref _selectedEventTypeFilter, value))
                {
                    RefreshCollections(resetToFirstPage: true);
                }
            }
        }

        public string SelectedClassFilter
        {
            get => _selectedClassFilter;
            set
            {
                if (SetProperty(ref _selectedClassFilter, value))
                {
                    RefreshCollections(resetToFirstPage: true);
                }
            }
        }

        /// <summary>
        /// Stored for the view only; switching views causes no refresh.
        /// </summary>
        public string SelectedViewOption
        {
            get => _selectedViewOption;
            set => SetProperty(ref _selectedViewOption, value);
        }

        /// <summary>
        /// Each form field setter clears only its own error flag. The other flags stay visible
        /// until their field is edited or validation runs again.
        /// </summary>
        public string SelectedEntryType
        {
            get => _selectedEntryType;
            set
            {
                if (SetProperty(ref _selectedEntryType, value))
                {
                    HasNewEventTypeError = false;
                }
            }
        }

        public string NewItemTitle
        {
            get => _newItemTitle;
            set
            {
                if (SetProperty(ref _newItemTitle, value))
                {
                    HasNewEventTitleError = false;
                }
            }
        }

        /// <summary>
        /// Notes are optional, so there is no matching error flag.
        /// </summary>
        public string NewItemNotes
        {
            get => _newItemNotes;
            set => SetProperty(ref _newItemNotes, value);
        }

        public string NewItemClassSection
        {
            get => _newItemClassSection;
            set
            {
                if (SetProperty(ref _newItemClassSection, value))
                {
                    HasNewEventClassError = false;
                }
            }
        }

        /// <summary>
        /// Backed by _newItemTime. NewItemTime below is an alias for the same value.
        /// </summary>
        public string NewItemStartTime
        {
            get => _newItemTime;
            set
            {
                if (SetProperty(ref _newItemTime, value))
                {
                    HasNewEventTimeError = false;
                }
            }
        }

        /// <summary>
        /// Alias that forwards both ways to NewItemStartTime, so bindings to either name share one
        /// value and one error-clearing path.
        /// </summary>
        public string NewItemTime
        {
            get => NewItemStartTime;
            set => NewItemStartTime = value;
        }

        public string NewItemEndTime
        {
            get => _newItemEndTime;
            set
            {
                if (SetProperty(ref _newItemEndTime, value))
                {
                    HasNewEventTimeError = false;
                }
            }
        }

        public string NewItemVenue
        {
            get => _newItemVenue;
            set
            {
                if (SetProperty(ref _newItemVenue, value))
                {
                    HasNewEventVenueError = false;
                }
            }
        }

        /// <summary>
        /// Changing either date clears the date error, including the reversed-range case, until the
        /// next save attempt revalidates.
        /// </summary>
        public DateTime? NewItemStartDate
        {
            get => _newItemStartDate;
            set
            {
                if (SetProperty(ref _newItemStartDate, value))
                {
                    HasNewEventDateError = false;
                }
            }
        }

        public DateTime? NewItemEndDate
        {
            get => _newItemEndDate;
            set
            {
                if (SetProperty(ref _newItemEndDate, value))
                {
                    HasNewEventDateError = false;
                }
            }
        }

        /// <summary>
        /// Raises a change only on a real change. Both popup-opening methods rely on this by
        /// setting the flag false first and true last.
        /// </summary>
        public bool IsAddEventPopupOpen
        {
            get => _isAddEventPopupOpen;
            set => SetProperty(ref _isAddEventPopupOpen, value);
        }

        public bool IsUpcomingEventsPopupOpen
        {
            get => _isUpcomingEventsPopupOpen;
            set => SetProperty(ref _isUpcomingEventsPopupOpen, value);
        }

        public bool IsArchiveEventsPopupOpen
        {
            get => _isArchiveEventsPopupOpen;
            set => SetProperty(ref _isArchiveEventsPopupOpen, value);
        }

        public bool HasNewEventTitleError
        {
            get => _hasNewEventTitleError;
            set => SetProperty(ref _hasNewEventTitleError, value);
        }

        public bool HasNewEventTypeError
        {
            get => _hasNewEventTypeError;
            set => SetProperty(ref _hasNewEventTypeError, value);
        }

        public bool HasNewEventDateError
        {
            get => _hasNewEventDateError;
            set => SetProperty(ref _hasNewEventDateError, value);
        }

        public bool HasNewEventTimeError
        {
            get => _hasNewEventTimeError;
            set => SetProperty(ref _hasNewEventTimeError, value);
        }

        public bool HasNewEventClassError
        {
            get => _hasNewEventClassError;
            set => SetProperty(ref _hasNewEventClassError, value);
        }

        public bool HasNewEventVenueError
        {
            get => _hasNewEventVenueError;
            set => SetProperty(ref _hasNewEventVenueError, value);
        }

        /// <summary>
        /// Single message shown for the form; only ValidateNewEventForm ever sets it to non-empty
        /// text.
        /// </summary>
        public string NewEventValidationSummary
        {
            get => _newEventValidationSummary;
            set => SetProperty(ref _newEventValidationSummary, value);
        }

        /// <summary>
        /// Plain setter with no refresh. RefreshCollections replaces the value when it is null or
        /// no longer among the active entries.
        /// </summary>
        public EventScheduleItem? SelectedEvent
        {
            get => _selectedEvent;
            set => SetProperty(ref _selectedEvent, value);
        }

        /// <summary>
        /// Order matters here. Commands exist before anything binds to them, entries are seeded and
        /// projected before the timer starts, and a sync is queued up front so the first tick, one
        /// interval after construction, tries an upload.
        /// </summary>
        public EventsViewModel()
        {
            AddEntryCommand = new RelayCommand(OpenAddEventPopup);
            SaveNewEventCommand = new RelayCommand(SaveNewEvent);
            CancelNewEventCommand = new RelayCommand(CancelNewEvent);
            OpenUpcomingEventsPopupCommand = new RelayCommand(OpenUpcomingEventsPopup);
            CloseUpcomingEventsPopupCommand = new RelayCommand(CloseUpcomingEventsPopup);
            OpenArchiveEventsPopupCommand = new RelayCommand(OpenArchiveEventsPopup);
            CloseArchiveEventsPopupCommand = new RelayCommand(CloseArchiveEventsPopup);
            // A manual refresh re-derives statuses from today's date, which is how statuses catch
            // up if the day has changed since the last refresh, and it also queues an upload.
            RefreshEventsCommand = new RelayCommand(() =>
            {
                RefreshCollections();
                QueueAutomaticExternalSync();
            });
            PreviousMonthCommand = new RelayCommand(() => MoveMonth(-1));
            NextMonthCommand = new RelayCommand(() => MoveMonth(1));
            JumpToTodayCommand = new RelayCommand(() => SelectedDate = DateTime.Today);
            // The can-execute lambdas read HasPreviousPage and HasNextPage live, but they are
            // re-queried only when UpdatePagedFilteredEvents calls NotifyCanExecuteChanged.
            PreviousPageCommand = new RelayCommand(GoToPreviousPage, () => HasPreviousPage);
            NextPageCommand = new RelayCommand(GoToNextPage, () => HasNextPage);
            RemoveEntryCommand = new RelayCommand<EventScheduleItem>(RemoveEntry);
            SelectEventCommand = new RelayCommand<EventScheduleItem>(entry => SelectedEvent = entry);
            EditEntryCommand = new RelayCommand<EventScheduleItem>(OpenEditEventPopup);

            SeedSampleEntries();
            RefreshCollections(resetToFirstPage: true);

            // A WPF DispatcherTimer raises Tick on the dispatcher of the thread that created it.
            // The tick handler therefore starts on that thread, and its awaits without
            // ConfigureAwait resume there too.
            externalAutoSyncTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = ExternalAutoSyncInterval
            };
            externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;
            QueueAutomaticExternalSync();
            externalAutoSyncTimer.Start();
        }

        /// <summary>
        /// Only marks work; it never uploads directly. Bumping the revision lets an upload already
        /// in flight notice that its payload is stale.
        /// </summary>
        private void QueueAutomaticExternalSync()
        {
            externalAutoSyncPending = true;
            externalAutoSyncRevision++;
        }

        /// <summary>
        /// Declared async void because it is an event handler; it only forwards to the
        /// Task-returning method.
        /// </summary>
        private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
        {
            await TryRunAutomaticExternalSyncAsync();
        }

        /// <summary>
        /// Every early return below leaves externalAutoSyncPending set, so the attempt repeats on a
        /// later tick. That covers no queued work or an upload already running, no network, missing
        /// configuration, and no titled events to send. Only a signature match or a successful
        /// upload clears the flag.
        /// </summary>
        private async Task TryRunAutomaticExternalSyncAsync()
        {
            if (!externalAutoSyncPending || externalAutoSyncInProgress)
                return;

            // GetIsNetworkAvailable only reports whether some network interface is up. The request
            // itself may still fail, and then the pending flag stays set.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                return;

            var externalStatus = ExternalSyncService.GetStatus();
            if (!externalStatus.IsConfigured)
                return;

            // Built after the cheaper checks, so the list projection, user lookup and JSON work
            // run only when an upload is possible.
            var payload = TryBuildCurrentExternalSyncPayload();
            if (payload is null)
                return;

            // Serializing the whole payload means any field change, including teacher details or
            // the school year, produces a new signature and a new upload.
            var signature = BuildExternalPayloadSignature(payload);
            // The payload is identical to the last successful upload, so the queue is cleared
            // without a network call.
            if (string.Equals(signature, lastExternalSyncSignature, StringComparison.Ordinal))
            {
                externalAutoSyncPending = false;
                return;
            }

            // Captured before the await and compared afterwards, to detect changes queued while
            // the request was running.
            var revision = externalAutoSyncRevision;
            externalAutoSyncInProgress = true;

            try
            {
                var externalResult = await ExternalSyncService
                    .SyncCyreDorEventsAsync(payload);

                // On failure neither the signature nor the pending flag changes, so the same data
                // is retried on the next tick.
                if (externalResult.IsSuccess)
                {
                    lastExternalSyncSignature = signature;
                    externalAutoSyncPending = revision != externalAutoSyncRevision;
                }
            }
            finally
            {
                // Cleared even if the call throws, so one failed attempt does not leave later
                // attempts refused as already running.
                externalAutoSyncInProgress = false;
            }
        }

        /// <summary>
        /// Manual upload that returns its outcome instead of quietly retrying. Unlike the timer
        /// path, it skips the signature check and sends even an unchanged payload. On success it
        /// records the signature, so the timer will not resend the same data.
        /// </summary>
        public async Task<ExternalSyncResult> SyncToCloudAsync()
        {
            // Refuses rather than waits when an upload is already running, whether the timer or an
            // earlier manual call started it.
            if (externalAutoSyncInProgress)
                return ExternalSyncResult.Fail("Events cloud sync is already running. Try again in a moment.");

            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                return ExternalSyncResult.Fail(
                    "No internet connection is available. CyreDor will keep the events locally until you sync again.");
            }

            var externalStatus = ExternalSyncService.GetStatus();
            if (!externalStatus.IsConfigured)
            {
                return ExternalSyncResult.Fail(
                    "Events cloud sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to %AppData%\\CyreDor\\activation-config.json.");
            }

            var payload = TryBuildCurrentExternalSyncPayload();
            // Having no titled entries is reported as success with zero events rather than as an
            // error.
            if (payload is null)
                return ExternalSyncResult.Success("No events to sync.", 0);

            var revision = externalAutoSyncRevision;
            externalAutoSyncInProgress = true;

            try
            {
                // With ConfigureAwait(false), the code after this await, including the field
                // updates and the finally block, may run on a thread-pool thread instead of the
                // dispatcher thread.
                var externalResult = await ExternalSyncService
                    .SyncCyreDorEventsAsync(payload)
                    .ConfigureAwait(false);

                if (externalResult.IsSuccess)
                {
                    lastExternalSyncSignature = BuildExternalPayloadSignature(payload);
                    // After a manual success the timer treats the queue as empty unless a newer
                    // revision was queued while the request was in flight.
                    externalAutoSyncPending = revision != externalAutoSyncRevision;
                }

                return externalResult;
            }
            finally
            {
                externalAutoSyncInProgress = false;
            }
        }

        /// <summary>
        /// Returns the same payload the cloud upload would send, or null when no entry has a title.
        /// It only reads state and leaves the sync flags untouched.
        /// </summary>
        public ExternalCyreDorEventsPayload? BuildBluetoothSyncPayload()
        {
            return TryBuildCurrentExternalSyncPayload();
        }

        /// <summary>
        /// Entries with blank titles are dropped first, so the Select index, and with it each
        /// EventId prefix, counts only kept entries in _entries order. Removing or inserting an
        /// entry therefore shifts the ids of every later one. Dates are written as yyyy-MM-dd with
        /// the invariant culture so the text does not depend on the machine's locale. Null text
        /// fields become empty strings before trimming.
        /// </summary>
        private ExternalCyreDorEventsPayload? TryBuildCurrentExternalSyncPayload()
        {
            var events = _entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Title))
                .Select((entry, index) => new ExternalCyreDorEvent
                {
                    EventId = BuildEventId(entry, index),
                    Title = entry.Title.Trim(),
                    Description = (entry.Notes ?? string.Empty).Trim(),
                    EventDate = entry.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EndDate = entry.EndDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    StartAt = (entry.StartTime ?? string.Empty).Trim(),
                    EndAt = (entry.EndTime ?? string.Empty).Trim(),
                    Location = (entry.Venue ?? string.Empty).Trim(),
                    Audience = (entry.ClassSection ?? string.Empty).Trim(),
                    EventType = (entry.Type ?? string.Empty).Trim(),
                    Status = (entry.Status ?? string.Empty).Trim()
                })
                .ToList();

            // Returning null here is how both callers tell "nothing to send" apart from a real
            // payload.
            if (events.Count == 0)
                return null;

            // Teacher identity comes from two sources. Username and email prefer the logged-in
            // user and fall back to the registered user. The name prefers the logged-in full name;
            // otherwise it is assembled from name parts, each preferring the registered user's
            // value.
            var loginUser = LoginSecurityService.CurrentUser;
            // Loaded every time a payload is built, including each timer attempt that gets past
            // the earlier checks.
            var registeredUser = RegistrationService.LoadRegisteredUser();

            return new ExternalCyreDorEventsPayload
            {
                Teacher = new ExternalSyncTeacher
                {
                    Username = FirstNonWhiteSpace(loginUser?.Username, registeredUser?.Username),
                    Email = FirstNonWhiteSpace(loginUser?.EmailAddress, registeredUser?.EmailAddress),
                    Name = FirstNonWhiteSpace(
                        loginUser?.FullName,
                        BuildTeacherName(
                            FirstNonWhiteSpace(registeredUser?.FirstName, loginUser?.FirstName),
                            FirstNonWhiteSpace(registeredUser?.MiddleInitial, loginUser?.MiddleInitial),
                            FirstNonWhiteSpace(registeredUser?.LastName, loginUser?.LastName)))
                },
                SchoolYear = SelectedSchoolYear.Trim(),
                Events = events
            };
        }

        /// <summary>
        /// The JSON text serves as the payload's fingerprint. The callers' ordinal comparison
        /// detects any difference in a serialized field or in event order.
        /// </summary>
        private static string BuildExternalPayloadSignature(ExternalCyreDorEventsPayload payload)
        {
            return System.Text.Json.JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Trims each candidate and returns the first that is not blank, or an empty string when
        /// all are null or blank. For example, (null, "  ", " abc ") returns "abc".
        /// </summary>
        private static string FirstNonWhiteSpace(params string?[] values)
        {
            return values
                .Select(value => value?.Trim() ?? string.Empty)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Joins first name, middle initial and last name with one space between the present parts.
        /// The initial loses any trailing dots and gets exactly one back, so ("A", "b..", "C")
        /// gives "A b. C". With no initial, ("A", "", "C") gives "A C". An empty first name leaves
        /// a leading space that Trim removes, so ("", "", "C") gives "C", and all-empty input gives
        /// an empty string.
        /// </summary>
        private static string BuildTeacherName(string firstName, string middleInitial, string lastName)
        {
            var middlePart = string.IsNullOrWhiteSpace(middleInitial)
                ? string.Empty
                : $" {middleInitial.Trim().TrimEnd('.')}.";

            return $"{firstName}{middlePart} {lastName}".Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Id format is position-date-title. For example, the first kept entry titled "Term 1
        /// Examination" gets "1-", then its start date as yyyyMMdd, then "-term1examination". The
        /// position prefix keeps ids distinct for entries that share a title and start date, as
        /// several seeded entries do.
        /// </summary>
        private static string BuildEventId(EventScheduleItem entry, int index)
        {
            var normalizedTitle = NormalizeEventIdPart(entry.Title);
            return $"{index + 1}-{entry.Date:yyyyMMdd}-{normalizedTitle}";
        }

        /// <summary>
        /// Keeps only letters and digits, at most 32 of them, lower-cased with the invariant
        /// culture. A title with none, such as "---" or null, yields "event".
        /// </summary>
        private static string NormalizeEventIdPart(string value)
        {
            var normalized = new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Take(32)
                .ToArray());

            return string.IsNullOrWhiteSpace(normalized) ? "event" : normalized.ToLowerInvariant();
        }


        /// <summary>
        /// The upcoming and archive popups only toggle flags; RefreshCollections already keeps
        /// their lists current.
        /// </summary>
        private void OpenUpcomingEventsPopup()
        {
            IsUpcomingEventsPopupOpen = true;
        }

        private void CloseUpcomingEventsPopup()
        {
            IsUpcomingEventsPopupOpen = false;
        }

        private void OpenArchiveEventsPopup()
        {
            IsArchiveEventsPopupOpen = true;
        }

        private void CloseArchiveEventsPopup()
        {
            IsArchiveEventsPopupOpen = false;
        }

        /// <summary>
        /// Fills the list with a fixed school calendar. Every seeded entry is typed "Event",
        /// school-wide, with venue "TBA" and hours 08:00 AM to 05:00 PM. Each starts as "Upcoming",
        /// but the first RefreshCollections overwrites that status from the real dates. Entries are
        /// not added in strict date order; every view sorts them, and only payload ids and ties
        /// between equal date-and-time entries follow this order.
        /// </summary>
        private void SeedSampleEntries()
        {
            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 5, 1),
                EndDate = new DateTime(2026, 5, 1),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Labor Day (Regular Holiday)",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 5, 1),
                EndDate = new DateTime(2026, 5, 1),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of 30-day Teachers' EOSY Break",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 5, 4),
                EndDate = new DateTime(2026, 5, 22),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"EOSY Intervention Program",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 5, 4),
                EndDate = new DateTime(2026, 5, 29),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Training Window",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = "For Teachers, School Heads, and Teaching Related Personnel",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 5, 4),
                EndDate = new DateTime(2026, 5, 29),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Oplan Balik Eskwela",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 1),
                EndDate = new DateTime(2026, 6, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Brigada Eskwela",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 1),
                EndDate = new DateTime(2026, 6, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Enrollment Period",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            // Three entries share this title and date range and differ only in their notes. They
            // stay separate items and get distinct payload ids through their position prefix.
            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 8),
                EndDate = new DateTime(2026, 6, 11),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Opening Block: Start of Term 1",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Start of Mandatory Learners' Health Assessment, Learners and Parents' Orientation, and other activities",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 8),
                EndDate = new DateTime(2026, 6, 11),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Opening Block: Start of Term 1",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Start of Testing Window for BOSY Assessments (CRLA, RMA, Phil-IRI,etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 8),
                EndDate = new DateTime(2026, 6, 11),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Opening Block: Start of Term 1",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Gathering and Submission of Data needed for the New School Year",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 12),
                EndDate = new DateTime(2026, 6, 12),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Independence Day (Regular Holiday)",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 22),
                EndDate = new DateTime(2026, 6, 26),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Phil ECD Checklist for BOSY",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 6, 23),
                EndDate = new DateTime(2026, 6, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"DepEd's Founding Anniversary",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 3),
                EndDate = new DateTime(2026, 7, 3),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Mandatory Learners' Health Assessment",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 6),
                EndDate = new DateTime(2026, 7, 6),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 1: First Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 10),
                EndDate = new DateTime(2026, 7, 10),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Testing Window for BOSY Assessments",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(CRLA, RMA, Phil-IRI, etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 13),
                EndDate = new DateTime(2026, 7, 17),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Multi-Factored Assessment Tool (MFAT)",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 20),
                EndDate = new DateTime(2026, 7, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"National Federation SELG and SSLG Election",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 7, 28),
                EndDate = new DateTime(2026, 7, 28),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 1: Second Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 8, 21),
                EndDate = new DateTime(2026, 8, 21),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Ninoy Aquino Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Non-Working Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 8, 28),
                EndDate = new DateTime(2026, 8, 28),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 1 Examination",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 8, 31),
                EndDate = new DateTime(2026, 8, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"National Heroes Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Regular Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 1),
                EndDate = new DateTime(2026, 9, 1),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 1 Examination",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            // This entry is added before one that starts earlier. Display order comes from
            // sorting, not from this sequence.
            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 5),
                EndDate = new DateTime(2026, 9, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of National Teachers' Month",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 2),
                EndDate = new DateTime(2026, 9, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End-of-Term Block",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"ARAL Program, Computation of Grades, Accomplishment of School Forms, & Co-/Extra-Curricular Activities",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 9),
                EndDate = new DateTime(2026, 9, 9),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"PTA Meeting & Distribution of Report Cards",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 10),
                EndDate = new DateTime(2026, 9, 11),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"INSET",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 10),
                EndDate = new DateTime(2026, 9, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Wellness Break of Learners",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Guided asynchronous Leaming experiences)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 14),
                EndDate = new DateTime(2026, 9, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Wellness Break of Teachers",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 15),
                EndDate = new DateTime(2026, 9, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Term 1",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 16),
                EndDate = new DateTime(2026, 9, 16),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Term 2",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 16),
                EndDate = new DateTime(2026, 9, 16),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Testing Window for NCAE",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Grade 10 only",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 9, 21),
                EndDate = new DateTime(2026, 9, 25),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Testing Window for MOSY Assessments",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(CRLA, RMA, Phil-IRI, etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 5),
                EndDate = new DateTime(2026, 10, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Culmination of National Teachers' Month",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 5),
                EndDate = new DateTime(2026, 10, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"World Teachers' Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 5),
                EndDate = new DateTime(2026, 10, 9),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"NAT for Grade 10",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 7),
                EndDate = new DateTime(2026, 10, 7),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 2: First Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 19),
                EndDate = new DateTime(2026, 10, 23),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Testing Window for MOSY Assessments",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(CRLA, RMA, Phil-IRI, etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 10, 29),
                EndDate = new DateTime(2026, 10, 29),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 2: Second Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 11, 1),
                EndDate = new DateTime(2026, 11, 1),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"All Saints' Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Special Non-Working Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 11, 2),
                EndDate = new DateTime(2026, 11, 2),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"All Souls' Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Additional Special Non-Working Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 11, 15),
                EndDate = new DateTime(2026, 11, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Philippine Educational Placement Test (PEPT)",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Luzon & VisMin Custers)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 11, 27),
                EndDate = new DateTime(2026, 11, 27),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Araw ng Pagbasa",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 11, 30),
                EndDate = new DateTime(2026, 11, 30),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Bonifacio Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Regular Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 3),
                EndDate = new DateTime(2026, 12, 4),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 2 Examination",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 4),
                EndDate = new DateTime(2026, 12, 4),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Testing Window for NCAE",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Grade 10 only",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 7),
                EndDate = new DateTime(2026, 12, 18),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End-of-Term Block",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 7),
                EndDate = new DateTime(2026, 12, 14),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"ARAL Program",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 7),
                EndDate = new DateTime(2026, 12, 14),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Computation of Grades",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 7),
                EndDate = new DateTime(2026, 12, 14),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Accomplishment of School Forms",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 7),
                EndDate = new DateTime(2026, 12, 14),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Co-/Extra-Curricular Activities",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 8),
                EndDate = new DateTime(2026, 12, 8),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Feast of the Immaculate Concepcion of Mary",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(Special Non-Working Holiday)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 15),
                EndDate = new DateTime(2026, 12, 15),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"PTA Meeting & Distribution of Progress/ Performance Report",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 16),
                EndDate = new DateTime(2026, 12, 16),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Year-End Activity",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 17),
                EndDate = new DateTime(2026, 12, 18),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"INSET",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 17),
                EndDate = new DateTime(2026, 12, 18),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Wellness Break of Learners",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Guided asynchronous learning experiences",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 18),
                EndDate = new DateTime(2026, 12, 18),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Term 2",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 19),
                EndDate = new DateTime(2026, 12, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Year-End Break",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Wellness Break of Learners & Teachers",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 24),
                EndDate = new DateTime(2026, 12, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Christmas Eve",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Special Non-Working Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 25),
                EndDate = new DateTime(2026, 12, 25),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Christmas Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Regular Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 30),
                EndDate = new DateTime(2026, 12, 30),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Rizal Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Regular Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2026, 12, 31),
                EndDate = new DateTime(2026, 12, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Last Day of the Year",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Special Non-Working Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 1, 1),
                EndDate = new DateTime(2027, 1, 1),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"New Year's Day",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Regular Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 1, 4),
                EndDate = new DateTime(2027, 1, 4),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Term 3",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 1, 25),
                EndDate = new DateTime(2027, 1, 25),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 3: First Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 1, 30),
                EndDate = new DateTime(2027, 1, 30),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Early Registration",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"For Incoming Kinder, Grades 1, 7, 11, OSCYA, and Transferees",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 2, 1),
                EndDate = new DateTime(2027, 2, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Start of Testing Window for EOSY Assessments",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(CRLA, RMA, Phil-IRI, etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 2, 6),
                EndDate = new DateTime(2027, 2, 6),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Chinese New Year",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 2, 15),
                EndDate = new DateTime(2027, 2, 19),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"NAT for Grade 12",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 2, 16),
                EndDate = new DateTime(2027, 2, 16),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 3: Second Teacher-made Summative Test",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 2, 26),
                EndDate = new DateTime(2027, 2, 26),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Early Registration",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"For Incoming Kinder, Grades 1, 7, 11, OSCYA, and Transferees",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 1),
                EndDate = new DateTime(2027, 3, 5),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"ELLNA for Grade 3",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 8),
                EndDate = new DateTime(2027, 3, 12),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"NAT for Grade 6",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 8),
                EndDate = new DateTime(2027, 3, 12),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End of Testing Window for EOSY Assessments",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"(CRLA, RMA, Phil-IRI, etc.)",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 15),
                EndDate = new DateTime(2027, 3, 16),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 3 Examination",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Moving up/ Graduating Learners",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 15),
                EndDate = new DateTime(2027, 3, 19),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Phil ECD Checklist for EOSY",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 17),
                EndDate = new DateTime(2027, 3, 23),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Computation of Grades",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Moving Up/ Graduating Learners",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 17),
                EndDate = new DateTime(2027, 3, 23),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Accomplishment of School Forms",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Moving Up/ Graduating Learners",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 17),
                EndDate = new DateTime(2027, 3, 23),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Academic Deliberation",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Moving Up/ Graduating Learners",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 22),
                EndDate = new DateTime(2027, 3, 23),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Term 3 Examination",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Other Grade Levels",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 24),
                EndDate = new DateTime(2027, 3, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"End-of-Term Block",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 24),
                EndDate = new DateTime(2027, 3, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Announcement of Academic Excellence Awardees",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Moving Up/ Graduating Learners",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 24),
                EndDate = new DateTime(2027, 3, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Computation of Grades",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Other Grade Levels",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 24),
                EndDate = new DateTime(2027, 3, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Accomplishment of School Forms",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 24),
                EndDate = new DateTime(2027, 3, 24),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Co-/Extra-Curricular Activities",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 29),
                EndDate = new DateTime(2027, 3, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Computation of Grades",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Other Grade Levels",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 29),
                EndDate = new DateTime(2027, 3, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Accomplishment of School Forms",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 29),
                EndDate = new DateTime(2027, 3, 31),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Co-/Extra-Curricular Activities",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = string.Empty,
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 25),
                EndDate = new DateTime(2027, 3, 25),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Maundy Thursday",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Regular Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 26),
                EndDate = new DateTime(2027, 3, 26),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Good Friday",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Regular Holiday",
                Status = "Upcoming"
            });

            _entries.Add(new EventScheduleItem
            {
                Date = new DateTime(2027, 3, 27),
                EndDate = new DateTime(2027, 3, 27),
                StartTime = "08:00 AM",
                EndTime = "05:00 PM",
                Title = @"Black Saturday",
                Type = "Event",
                ClassSection = "School-wide",
                Venue = "TBA",
                Notes = @"Additional Special Non-Working Holiday",
                Status = "Upcoming"
            });
        }

        /// <summary>
        /// Prepares the form for a new entry. Clearing _editingEvent makes SaveNewEvent add instead
        /// of overwrite. Closing the popup first and reopening it at the end guarantees a
        /// false-to-true change notification even if the popup was already open. The field setters
        /// each clear their own error flag, and ResetNewEventValidation then also clears the
        /// summary.
        /// </summary>
        private void OpenAddEventPopup()
        {
            _editingEvent = null;
            _isEditingEvent = false;
            OnPropertyChanged(nameof(EventPopupTitle));
            OnPropertyChanged(nameof(EventPopupSubtitle));
            OnPropertyChanged(nameof(EventPopupSaveButtonText));

            IsAddEventPopupOpen = false;
            // The new entry defaults to the calendar's selected day for both start and end.
            NewItemStartDate = SelectedDate ?? DateTime.Today;
            NewItemEndDate = SelectedDate ?? DateTime.Today;
            // Times are reset without a meridiem; the AM or PM choice lives in the separate
            // meridiem fields.
            NewItemStartTime = "09:00";
            NewItemEndTime = "10:00";
            NewItemStartMeridiem = "AM";
            NewItemEndMeridiem = "AM";
            NewItemClassSection = "School-wide";
            NewItemVenue = "Main Campus";
            NewItemTitle = string.Empty;
            SelectedEntryType = EntryTypeOptions.FirstOrDefault() ?? "Activity";
            NewItemNotes = string.Empty;
            ResetNewEventValidation();
            IsAddEventPopupOpen = true;
        }

        /// <summary>
        /// Loads an existing entry into the same popup. The entry object itself is kept in
        /// _editingEvent, so saving changes it in place inside _entries rather than adding a copy.
        /// A null command parameter is ignored.
        /// </summary>
        private void OpenEditEventPopup(EventScheduleItem? entry)
        {
            if (entry is null)
                return;

            _editingEvent = entry;
            _isEditingEvent = true;
            SelectedEvent = entry;
            OnPropertyChanged(nameof(EventPopupTitle));
            OnPropertyChanged(nameof(EventPopupSubtitle));
            OnPropertyChanged(nameof(EventPopupSaveButtonText));

            IsAddEventPopupOpen = false;
            NewItemStartDate = entry.Date;
            NewItemEndDate = entry.EndDate;
            // Stored times look like "08:00 AM" and are split back into a time box and a meridiem.
            // Blank stored values fall back to "09:00 AM" and "10:00 AM".
            SplitTimeDisplay(entry.StartTime, "09:00", "AM", out var startTimePart, out var startMeridiemPart);
            SplitTimeDisplay(entry.EndTime, "10:00", "AM", out var endTimePart, out var endMeridiemPart);
            NewItemStartTime = startTimePart;
            NewItemEndTime = endTimePart;
            NewItemStartMeridiem = startMeridiemPart;
            NewItemEndMeridiem = endMeridiemPart;
            // Blank class, venue or type fall back to the same defaults the add form uses. A
            // stored type outside EntryTypeOptions is kept as it is.
            NewItemClassSection = string.IsNullOrWhiteSpace(entry.ClassSection) ? "School-wide" : entry.ClassSection;
            NewItemVenue = string.IsNullOrWhiteSpace(entry.Venue) ? "Main Campus" : entry.Venue;
            NewItemTitle = entry.Title;
            SelectedEntryType = string.IsNullOrWhiteSpace(entry.Type)
                ? EntryTypeOptions.FirstOrDefault() ?? "Activity"
                : entry.Type;
            NewItemNotes = entry.Notes ?? string.Empty;
            ResetNewEventValidation();
            IsAddEventPopupOpen = true;
        }

        /// <summary>
        /// If validation fails, the popup stays open with its error flags set. Otherwise the form
        /// values are normalized, the status is computed from the dates, and either the edited
        /// entry is overwritten in place or a new entry is appended. Then the form state is
        /// cleared, the popup closes, the collections are rebuilt and an upload is queued.
        /// </summary>
        private void SaveNewEvent()
        {
            if (!ValidateNewEventForm())
                return;

            // Validation has already rejected missing dates and reversed ranges. These fallbacks
            // and the clamp still guarantee a start no later than the end, and .Date strips any
            // time of day.
            var date = (NewItemStartDate ?? DateTime.Today).Date;
            var endDate = (NewItemEndDate ?? date).Date;
            if (endDate < date)
                endDate = date;
            var title = NewItemTitle.Trim();
            // For example, time "9:30" with meridiem "pm" is stored as "9:30 PM", and an empty
            // time box with meridiem "PM" becomes "09:00 PM".
            var startTime = BuildTimeDisplay(NewItemStartTime, NewItemStartMeridiem, "09:00", "AM");
            var endTime = BuildTimeDisplay(NewItemEndTime, NewItemEndMeridiem, "10:00", "AM");
            // Blank values get defaults. The title and venue are trimmed, while type and class
            // section are stored exactly as selected.
            var type = string.IsNullOrWhiteSpace(SelectedEntryType) ? "Event" : SelectedEntryType;
            var classSection = string.IsNullOrWhiteSpace(NewItemClassSection) ? "School-wide" : NewItemClassSection;
            var venue = string.IsNullOrWhiteSpace(NewItemVenue) ? "Main Campus" : NewItemVenue.Trim();
            var notes = (NewItemNotes ?? string.Empty).Trim();
            // Status is set now so the saved entry is consistent, although RefreshCollections
            // recomputes it for every entry at the end of this method.
            var status = GetEventStatus(date, endDate);

            // Overwrites the fields of the object already in _entries. Nothing is added or
            // removed, so the rebuilt collections pick up the new values on refresh.
            if (_editingEvent is not null)
            {
                _editingEvent.Date = date;
                _editingEvent.EndDate = endDate;
                _editingEvent.StartTime = startTime;
                _editingEvent.EndTime = endTime;
                _editingEvent.Type = type;
                _editingEvent.ClassSection = classSection;
                _editingEvent.Venue = venue;
                _editingEvent.Title = title;
                _editingEvent.Notes = notes;
                _editingEvent.Status = status;
                SelectedEvent = _editingEvent;
            }
            else
            {
                _entries.Add(new EventScheduleItem
                {
                    Date = date,
                    EndDate = endDate,
                    StartTime = startTime,
                    EndTime = endTime,
                    Type = type,
                    ClassSection = classSection,
                    Venue = venue,
                    Title = title,
                    Notes = notes,
                    Status = status
                });
            }

            // Only title and notes are cleared here; the other form fields are overwritten the
            // next time either popup opens.
            NewItemTitle = string.Empty;
            NewItemNotes = string.Empty;
            ResetNewEventValidation();
            _editingEvent = null;
            _isEditingEvent = false;
            OnPropertyChanged(nameof(EventPopupTitle));
            OnPropertyChanged(nameof(EventPopupSubtitle));
            OnPropertyChanged(nameof(EventPopupSaveButtonText));
            IsAddEventPopupOpen = false;
            RefreshCollections();
            QueueAutomaticExternalSync();
        }

        /// <summary>
        /// Discards the form without touching _entries. An entry opened for editing is unchanged,
        /// because form values are copied into it only on save.
        /// </summary>
        private void CancelNewEvent()
        {
            ResetNewEventValidation();
            _editingEvent = null;
            _isEditingEvent = false;
            OnPropertyChanged(nameof(EventPopupTitle));
            OnPropertyChanged(nameof(EventPopupSubtitle));
            OnPropertyChanged(nameof(EventPopupSaveButtonText));
            IsAddEventPopupOpen = false;
        }

        /// <summary>
        /// Checks only title, type and dates. The time, class and venue flags are always cleared
        /// here, so those fields never block saving. For example, a start date after the end date
        /// sets the date error and the summary and returns false. Returns true when none of the
        /// three checked flags is set.
        /// </summary>
        private bool ValidateNewEventForm()
        {
            HasNewEventTitleError = string.IsNullOrWhiteSpace(NewItemTitle);
            HasNewEventTypeError = string.IsNullOrWhiteSpace(SelectedEntryType);
            HasNewEventDateError = !NewItemStartDate.HasValue || !NewItemEndDate.HasValue || NewItemEndDate.Value.Date < NewItemStartDate.Value.Date;
            HasNewEventTimeError = false;
            HasNewEventClassError = false;
            HasNewEventVenueError = false;

            var hasErrors = HasNewEventTitleError || HasNewEventTypeError || HasNewEventDateError;
            NewEventValidationSummary = hasErrors
                ? "Please complete all required fields and ensure inclusive dates are valid."
                : string.Empty;

            return !hasErrors;
        }

        /// <summary>
        /// Clears every flag and the summary. It runs whenever the popup opens, after a successful
        /// save, and on cancel.
        /// </summary>
        private void ResetNewEventValidation()
        {
            HasNewEventTitleError = false;
            HasNewEventTypeError = false;
            HasNewEventDateError = false;
            HasNewEventTimeError = false;
            HasNewEventClassError = false;
            HasNewEventVenueError = false;
            NewEventValidationSummary = string.Empty;
        }

        /// <summary>
        /// Joins a time box and a meridiem into the stored "hh:mm AM" form. A meridiem already
        /// typed into the time text is dropped and the separate meridiem field wins, so ("09:00
        /// AM", "pm") gives "09:00 PM". Blank inputs take the fallbacks, and the meridiem is
        /// upper-cased.
        /// </summary>
        private static string BuildTimeDisplay(string rawTime, string meridiem, string fallbackTime, string fallbackMeridiem)
        {
            var normalizedTime = string.IsNullOrWhiteSpace(rawTime) ? fallbackTime : rawTime.Trim();
            var normalizedMeridiem = string.IsNullOrWhiteSpace(meridiem)
                ? fallbackMeridiem
                : meridiem.Trim().ToUpperInvariant();

            if (normalizedTime.EndsWith(" AM", StringComparison.OrdinalIgnoreCase) ||
                normalizedTime.EndsWith(" PM", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps only the first space-separated token, so any text between it and the
                // trailing meridiem is also discarded.
                normalizedTime = normalizedTime.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? fallbackTime;
            }

            return $"{normalizedTime} {normalizedMeridiem}";
        }

        /// <summary>
        /// Inverse of BuildTimeDisplay. It splits on spaces and, when the last token is AM or PM in
        /// any case, returns the first token and the upper-cased meridiem, so "10:30 pm" gives
        /// ("10:30", "PM"). Text without a recognized meridiem, such as "14:00", keeps its first
        /// token and gets the fallback meridiem. Blank input yields both fallbacks.
        /// </summary>
        private static void SplitTimeDisplay(
            string? value,
            string fallbackTime,
            string fallbackMeridiem,
            out string timePart,
            out string meridiemPart)
        {
            var source = string.IsNullOrWhiteSpace(value) ? $"{fallbackTime} {fallbackMeridiem}" : value.Trim();
            var parts = source.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 2 &&
                (string.Equals(parts[^1], "AM", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(parts[^1], "PM", StringComparison.OrdinalIgnoreCase)))
            {
                timePart = parts[0];
                meridiemPart = parts[^1].ToUpperInvariant();
                return;
            }

            timePart = parts.FirstOrDefault() ?? fallbackTime;
            meridiemPart = fallbackMeridiem;
        }

        /// <summary>
        /// Asks for confirmation first; a declined dialog leaves everything unchanged.
        /// </summary>
        private void RemoveEntry(EventScheduleItem? entry)
        {
            if (entry is null)
                return;

            var confirmation = AppMessageBox.ShowChoice(
                $"Delete \"{entry.Title}\" from the events list?",
                "Delete Event",
                "Delete",
                "Cancel",
                System.Windows.MessageBoxImage.Information);

            if (!confirmation)
                return;

            // If the entry being deleted is open in the edit popup, edit mode is dropped. A later
            // save then adds a new entry instead of writing into an object that is no longer in
            // the list.
            if (ReferenceEquals(_editingEvent, entry))
            {
                _editingEvent = null;
                _isEditingEvent = false;
                OnPropertyChanged(nameof(EventPopupTitle));
                OnPropertyChanged(nameof(EventPopupSubtitle));
                OnPropertyChanged(nameof(EventPopupSaveButtonText));
            }

            // After removal the views are rebuilt and an upload is queued, so the next payload no
            // longer contains the entry.
            _entries.Remove(entry);
            RefreshCollections();
            QueueAutomaticExternalSync();
        }

        /// <summary>
        /// Moves the selected date by whole months with AddMonths, which clamps the day: day 31
        /// moved into a 30-day month lands on day 30. The SelectedDate setter then performs the
        /// refresh.
        /// </summary>
        private void MoveMonth(int offset)
        {
            var current = SelectedDate ?? DateTime.Today;
            SelectedDate = current.AddMonths(offset);
        }

        /// <summary>
        /// Rebuilds every derived view from _entries in a fixed order. Statuses are recomputed
        /// first because the archive split depends on them. The filtered list is filled before
        /// calendar types and paging read it. The selection check runs last, against the fresh
        /// active list.
        /// </summary>
        private void RefreshCollections(bool resetToFirstPage = false)
        {
            if (resetToFirstPage)
            {
                _currentPage = 1;
            }

            RefreshEventStatuses();

            // Active means any status other than Done, that is Ongoing or Upcoming.
            var activeEntries = _entries.Where(entry => !IsArchivedEvent(entry)).ToList();
            ArchivedEvents.Clear();
            // The archive ignores search and filters and lists the most recently ended entries
            // first.
            foreach (var entry in _entries
                         .Where(IsArchivedEvent)
                         .OrderByDescending(entry => entry.EndDate)
                         .ThenByDescending(entry => entry.Date)
                         .ThenBy(entry => entry.Time))
            {
                ArchivedEvents.Add(entry);
            }

            IEnumerable<EventScheduleItem> filtered = activeEntries;

            // Case-insensitive substring match on title, notes or class section; leading and
            // trailing spaces in the search text are ignored.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var search = SearchText.Trim();
                filtered = filtered.Where(item =>
                    item.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    item.Notes.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    item.ClassSection.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.Equals(SelectedEventTypeFilter, "All Types", StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(item =>
                    string.Equals(item.Type, SelectedEventTypeFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.Equals(SelectedClassFilter, "All Classes", StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(item =>
                    string.Equals(item.ClassSection, SelectedClassFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Sorted by date then time. OrderBy is stable, so entries equal on both keys keep
            // their _entries order.
            var filteredList = filtered
                .OrderBy(item => item.Date)
                .ThenBy(item => item.Time)
                .ToList();

            FilteredEvents.Clear();
            foreach (var item in filteredList)
            {
                FilteredEvents.Add(item);
            }

            // Walks every day of each filtered entry's range, and an end before the start counts
            // as one day. Because the list is sorted, the earliest entry claims a day first. If an
            // Exam spans days 3 to 5 and a Meeting starting on day 4 comes later, days 4 and 5
            // stay marked Exam.
            var calendarDateTypes = new Dictionary<DateTime, string>();
            foreach (var item in filteredList)
            {
                var rangeStart = item.Date.Date;
                var rangeEnd = item.EndDate.Date >= rangeStart ? item.EndDate.Date : rangeStart;

                for (var day = rangeStart; day <= rangeEnd; day = day.AddDays(1))
                {
                    if (!calendarDateTypes.ContainsKey(day))
                    {
                        calendarDateTypes[day] = item.Type;
                    }
                }
            }

            _calendarDateTypes = calendarDateTypes;
            OnPropertyChanged(nameof(CalendarDateTypes));

            // Paging runs after FilteredEvents is final, so TotalPages and the page clamp see the
            // new count.
            UpdatePagedFilteredEvents();

            // At most six upcoming entries, soonest first.
            UpcomingEvents.Clear();
            foreach (var item in activeEntries
                         .Where(entry => string.Equals(entry.Status, "Upcoming", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(entry => entry.Date)
                         .ThenBy(entry => entry.Time)
                         .Take(6))
            {
                UpcomingEvents.Add(item);
            }

            // The window runs from today to one day before the same day next month; starting from
            // day 10, it ends on day 9 of the following month. An Upcoming entry already starts
            // after today, so this keeps those starting within the window.
            var upcomingStart = DateTime.Today.Date;
            var upcomingEnd = upcomingStart.AddMonths(1).AddDays(-1);

            UpcomingMonthEvents.Clear();
            foreach (var item in activeEntries
                         .Where(entry =>
                             string.Equals(entry.Status, "Upcoming", StringComparison.OrdinalIgnoreCase) &&
                             entry.EndDate.Date >= upcomingStart &&
                             entry.Date.Date <= upcomingEnd)
                         .OrderBy(entry => entry.Date)
                         .ThenBy(entry => entry.Time))
            {
                UpcomingMonthEvents.Add(item);
            }

            // Ongoing means the range covers today, so a multi-day entry appears here on every day
            // it runs.
            TodayEvents.Clear();
            foreach (var item in activeEntries
                         .Where(entry => string.Equals(entry.Status, "Ongoing", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(entry => entry.Time))
            {
                TodayEvents.Add(item);
            }

            // Entries whose range covers the selected day. Archived entries are excluded, so a
            // past day shows nothing for entries already Done.
            var selectedDate = (SelectedDate ?? DateTime.Today).Date;
            SelectedDateEvents.Clear();
            foreach (var item in activeEntries
                         .Where(entry => entry.Date.Date <= selectedDate && entry.EndDate.Date >= selectedDate)
                         .OrderBy(entry => entry.Time))
            {
                SelectedDateEvents.Add(item);
            }

            // Keeps a selection that is still active. Otherwise it prefers the next upcoming
            // entry, then the first filtered one, and falls back to null.
            if (SelectedEvent is null || !activeEntries.Contains(SelectedEvent))
            {
                SelectedEvent = UpcomingEvents.FirstOrDefault() ?? FilteredEvents.FirstOrDefault();
            }
        }

        /// <summary>
        /// These guards repeat the command can-execute checks, so direct calls cannot move past
        /// either end.
        /// </summary>
        private void GoToPreviousPage()
        {
            if (!HasPreviousPage)
                return;

            _currentPage--;
            UpdatePagedFilteredEvents();
        }

        private void GoToNextPage()
        {
            if (!HasNextPage)
                return;

            _currentPage++;
            UpdatePagedFilteredEvents();
        }

        /// <summary>
        /// Clamps the page after the count changes. On page 3 of 9 events, deleting one leaves 8,
        /// TotalPages becomes 2, so the page drops to 2 and shows items 5-8. It then copies that
        /// slice, notifies every paging property and re-queries both page commands.
        /// </summary>
        private void UpdatePagedFilteredEvents()
        {
            var totalPages = TotalPages;
            if (_currentPage > totalPages)
            {
                _currentPage = totalPages;
            }

            // TotalPages is at least 1, so after both checks the index lies within 1..TotalPages.
            if (_currentPage < 1)
            {
                _currentPage = 1;
            }

            PagedFilteredEvents.Clear();

            foreach (var item in FilteredEvents
                         .Skip((_currentPage - 1) * PageSize)
                         .Take(PageSize))
            {
                PagedFilteredEvents.Add(item);
            }

            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PagedEventsSummary));
            PreviousPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Status is derived from the dates and today's date every time. Any stored status is
        /// overwritten, and entries move to the archive on their own once their end date passes.
        /// </summary>
        private void RefreshEventStatuses()
        {
            foreach (var item in _entries)
            {
                item.Status = GetEventStatus(item.Date, item.EndDate);
            }
        }

        /// <summary>
        /// If today falls inside the inclusive range, the result is Ongoing; if the range starts
        /// after today, it is Upcoming; otherwise the range ended before today and it is Done. An
        /// end earlier than the start is treated as the start, making a one-day event. For example,
        /// an entry ending today is Ongoing and one ending yesterday is Done.
        /// </summary>
        private static string GetEventStatus(DateTime startDate, DateTime endDate)
        {
            var today = DateTime.Today;
            var rangeStart = startDate.Date;
            var rangeEnd = endDate.Date < rangeStart ? rangeStart : endDate.Date;

            if (rangeStart <= today && rangeEnd >= today)
            {
                return "Ongoing";
            }

            if (rangeStart > today)
            {
                return "Upcoming";
            }

            return "Done";
        }

        /// <summary>
        /// Depends on statuses being current; RefreshCollections calls RefreshEventStatuses before
        /// using it.
        /// </summary>
        private static bool IsArchivedEvent(EventScheduleItem entry)
        {
            return string.Equals(entry.Status, "Done", StringComparison.OrdinalIgnoreCase);
        }
    }
}
