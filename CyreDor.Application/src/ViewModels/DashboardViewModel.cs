/*
 * Builds the dashboard figures from the view models of other screens. The constructor subscribes
 * to roster changes and to changes in today's events, then runs Refresh once. Refresh filters the
 * named learners and sets the six card texts. It then takes final grades from the final view's
 * displayed rows and feeds the same learner list and grades to both the five-row learner list and
 * the grade-band breakdown. Today's events are mirrored into a separate collection by clearing it
 * and adding them again. Simple row, badge and slice classes carry values to the view, and a
 * period-group class exposes band counts and bar heights with change notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Shapes;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using ClosedXML.Excel;
using CyreDor.Core.Models;
using Path = System.IO.Path;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// The landing page. Six KPI cards (advisory learners, male, female, subject classes handled,
    /// events today, upcoming events this month), a list of learners for the card shown, the
    /// final-grade breakdown of the advisory class, and today's events for the carousel. Every
    /// value is recomputed by Refresh from the screens passed in; nothing is stored here.
    /// </summary>
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Caps the learner list in both modes, the top-graded list and the plain roster list.
        /// </summary>
        private const int KpiStudentRowLimit = 5;

        /// <summary>
        /// Colors are picked by row index modulo six; with the five-row cap, only indexes 0 to 4
        /// occur, so the first five colors are the ones shown.
        /// </summary>
        private static readonly string[] AvatarColors = { "#5B4D8F", "#1E6D78", "#2B917F", "#B5651D", "#8F3B4A", "#3F6FB5" };

        private readonly MainViewModel _mainViewModel;
        private readonly EventsViewModel _eventsViewModel;
        /// <summary>
        /// Read only for card 4; no event of this instance triggers Refresh, unlike _mainViewModel.
        /// </summary>
        private readonly MainViewModel _classRecordViewModel;

        /// <summary>
        /// Each card value is invariant-culture text and is written only by Refresh.
        /// </summary>
        [ObservableProperty]
        private string kpiCard1Value = "0";

        [ObservableProperty]
        private string kpiCard2Value = "0";

        [ObservableProperty]
        private string kpiCard3Value = "0";

        [ObservableProperty]
        private string kpiCard4Value = "0";

        [ObservableProperty]
        private string kpiCard5Value = "0";

        [ObservableProperty]
        private string kpiCard6Value = "0";

        [ObservableProperty]
        private string dynamicKpiTitle = string.Empty;

        /// <summary>
        /// Replaced by a new list on each refresh rather than changed in place.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<KpiStudentRow> kpiStudentRows = Array.Empty<KpiStudentRow>();

        [ObservableProperty]
        private IReadOnlyList<DashboardPieSlice> breakdownSlices = Array.Empty<DashboardPieSlice>();

        [ObservableProperty]
        private string greetingName = string.Empty;

        [ObservableProperty]
        private bool isPremiumPriceIncreaseBannerVisible;

        public DashboardViewModel(
            MainViewModel mainViewModel,
            EventsViewModel eventsViewModel,
            Action showEvents,
            ClassProgramViewModel classProgramViewModel,
            TeacherProgramViewModel teacherProgramViewModel,
            ClassAttendanceViewModel classAttendanceViewModel,
            MainViewModel classRecordViewModel,
            ProfileViewModel profileViewModel)
        {
            _mainViewModel = mainViewModel;
            _eventsViewModel = eventsViewModel;
            _classRecordViewModel = classRecordViewModel;

            // A roster change redoes every card, but a change in today's events only re-mirrors
            // the carousel list, so card 5 keeps its old count until the next full Refresh.
            _mainViewModel.AdvisoryStudentRosterChanged += (_, _) => Refresh();
            _eventsViewModel.TodayEvents.CollectionChanged += (_, _) => RefreshCurrentEvents();
            Refresh();
            RefreshPremiumPriceIncreaseBannerVisibility();
        }

        /// <summary>
        /// Today's events, in the order the Events screen lists them. The view's carousel keeps
        /// its own position.
        /// </summary>
        public ObservableCollection<EventScheduleItem> CurrentEvents { get; } = new();

        public void Refresh()
        {
            // Rows with a blank name are left out of every count and list; a roster of 40 slots
            // with 35 names gives card 1 = 35.
            var learners = _mainViewModel.Students
                .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                .ToList();

            KpiCard1Value = learners.Count.ToString(CultureInfo.InvariantCulture);
            // Any learner who is not IsFemale counts as male, so cards 2 and 3 always add up to
            // card 1.
            KpiCard2Value = learners.Count(student => !student.IsFemale).ToString(CultureInfo.InvariantCulture);
            KpiCard3Value = learners.Count(student => student.IsFemale).ToString(CultureInfo.InvariantCulture);
            KpiCard4Value = _classRecordViewModel.ConfiguredClassRecordEntries.Count.ToString(CultureInfo.InvariantCulture);
            KpiCard5Value = _eventsViewModel.TodayEvents.Count.ToString(CultureInfo.InvariantCulture);
            KpiCard6Value = _eventsViewModel.UpcomingMonthEvents.Count.ToString(CultureInfo.InvariantCulture);

            // Class Ranking computes the finals in the final view's rows; Student.Final is only
            // read back from the saved file.
            var finals = _mainViewModel.FinalView.DisplayedStudents
                .Where(row => row.SourceStudent is not null && row.Final > 0)
                .ToDictionary(row => row.SourceStudent!, row => row.Final!.Value);
            // finals has an entry only for a source student with a final above zero; a zero or
            // missing final counts as ungraded, so that learner drops out of both the top list and
            // the breakdown.
            RefreshKpiStudents(learners, finals);
            BreakdownSlices = BuildBreakdownSlices(learners, finals);
            RefreshCurrentEvents();
        }

        public void UpdateNickname(string? nickname)
        {
            // Null, empty or whitespace gives "Teacher"; "  Ana " gives "Ana".
            GreetingName = string.IsNullOrWhiteSpace(nickname) ? "Teacher" : nickname.Trim();
        }

        /// <summary>
        /// The notice of the coming Premium price increase is for free teacher accounts only.
        /// </summary>
        public void RefreshPremiumPriceIncreaseBannerVisibility()
        {
            // Shown only when the user is neither an admin nor activated.
            IsPremiumPriceIncreaseBannerVisible = !LoginSecurityService.IsCurrentUserAdmin && !OnlineActivationService.IsActivated;
        }

        /// <summary>
        /// With final grades, the top five learners by final grade; before any grade, the first
        /// five learners of the roster.
        /// </summary>
        private void RefreshKpiStudents(IReadOnlyList<Student> learners, IReadOnlyDictionary<Student, double> finals)
        {
            // Keeps roster order and holds only the learners whose Student is a key in finals.
            var graded = learners.Where(finals.ContainsKey).ToList();
            IEnumerable<(Student Student, string Detail)> rows;
            // A single graded learner is enough to switch modes: with 1 of 30 graded, the card
            // reads "Top Learners" and lists just that one learner.
            if (graded.Count > 0)
            {
                DynamicKpiTitle = "Top Learners";
                // Ties on the grade are ordered by name, ignoring case; the detail shows the final
                // with two decimals, so 88.456 becomes "88.46".
                rows = graded
                    .OrderByDescending(student => finals[student])
                    .ThenBy(student => student.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(student => (student, finals[student].ToString("0.00", CultureInfo.InvariantCulture)));
            }
            else
            {
                DynamicKpiTitle = "Advisory Learners";
                // Ungraded mode keeps roster order and shows the sex label as the detail.
                rows = learners.Select(student => (student, student.IsFemale ? "Female" : "Male"));
            }

            // Take runs before the indexed Select, so No runs from 1 to at most 5 and the same
            // index picks the avatar color.
            KpiStudentRows = rows
                .Take(KpiStudentRowLimit)
                .Select((row, index) => new KpiStudentRow
                {
                    No = index + 1,
                    Name = row.Student.Name.Trim(),
                    Initials = BuildInitials(row.Student.Name),
                    AvatarColorHex = AvatarColors[index % AvatarColors.Length],
                    KpiDetail = row.Detail,
                    IsKpiDetailRightAligned = graded.Count > 0
                })
                .ToList();
        }

        /// <summary>
        /// Learners with a final grade, counted by the grade bands of the progress chart. Each
        /// slice carries its share of the graded learners.
        /// </summary>
        private static IReadOnlyList<DashboardPieSlice> BuildBreakdownSlices(IReadOnlyList<Student> learners, IReadOnlyDictionary<Student, double> finals)
        {
            // Both ends of each band are inclusive. Grades are rounded to two decimals before they
            // are compared, so 89.994 becomes 89.99 and falls in 81-89. A grade below 60 or above
            // 100 fits no band but still counts in total.
            var bands = new (string Label, double Min, double Max, string Fill)[]
            {
                ("90-100", 90, 100, "#1E6D78"),
                ("81-89", 81, 89.99, "#2B917F"),
                ("75-80", 75, 80.99, "#E0A526"),
                ("60-74", 60, 74.99, "#8F3B4A")
            };
            var grades = learners
                .Where(finals.ContainsKey)
                .Select(student => Math.Round(finals[student], 2))
                .ToList();
            // Worked case: 10 graded, with 3 at 92, 5 at 85 and 2 at 55, gives slices of 30%, 50%,
            // 0% and 0%, which add up to less than 100.
            var total = grades.Count;

            return bands.Select(band =>
            {
                var count = grades.Count(grade => grade >= band.Min && grade <= band.Max);
                // An empty total yields 0 instead of dividing by zero; shares are rounded to one
                // decimal, so 1 of 3 gives 33.3.
                var percentage = total == 0 ? 0 : Math.Round(count * 100.0 / total, 1);
                return new DashboardPieSlice
                {
                    Label = band.Label,
                    Value = count,
                    PercentageValue = percentage,
                    PercentageText = percentage.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                    BarFillValue = percentage,
                    Fill = band.Fill
                };
            }).ToList();
        }

        private void RefreshCurrentEvents()
        {
            // Clearing and then re-adding raises a reset notification followed by one add per
            // event.
            CurrentEvents.Clear();
            foreach (var item in _eventsViewModel.TodayEvents)
            {
                CurrentEvents.Add(item);
            }
        }

        /// <summary>
        /// "Dela Cruz, Juan" gives "JD": the first letter after the comma, then the first letter
        /// of the surname. A name without a comma takes its first two words.
        /// </summary>
        private static string BuildInitials(string name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            var commaIndex = trimmed.IndexOf(',');
            // Only a comma after the first character selects the surname-first branch, so ",Juan"
            // is split as plain words. Splitting is on spaces only.
            var words = commaIndex > 0
                ? trimmed[(commaIndex + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(1)
                    .Concat(trimmed[..commaIndex].Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(1))
                : trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2);
            // Empty parts were removed, so each word has a first letter. A single word such as
            // "Ana" gives just "A".
            var initials = new string(words.Select(word => char.ToUpperInvariant(word[0])).ToArray());
            // An empty or blank name yields "NA".
            return string.IsNullOrEmpty(initials) ? "NA" : initials;
        }
    }

    /// <summary>
    /// Refresh fills No through IsKpiDetailRightAligned; the badge members keep their defaults in
    /// that path.
    /// </summary>
    public class KpiStudentRow
    {
        public int No { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Initials { get; set; } = "NA";
        public string AvatarColorHex { get; set; } = "#5B4D8F";
        public string KpiDetail { get; set; } = string.Empty;
        public bool ShowStatusBadges { get; set; }
        public bool IsKpiDetailRightAligned { get; set; }
        public bool AreStatusBadgesRightAligned { get; set; } = true;
        public IReadOnlyList<KpiStatusBadge> StatusBadges { get; set; } = System.Array.Empty<KpiStatusBadge>();
    }

    /// <summary>
    /// Label, initials and color for one status badge on a learner row.
    /// </summary>
    public class KpiStatusBadge
    {
        public string Label { get; set; } = string.Empty;
        public string Initials { get; set; } = "ST";
        public string BadgeColorHex { get; set; } = "#1E6D78";
    }

    /// <summary>
    /// BuildBreakdownSlices sets BarFillValue equal to PercentageValue and never sets GeometryData,
    /// which stays empty.
    /// </summary>
    public class DashboardPieSlice
    {
        public string Label { get; set; } = string.Empty;
        public int Value { get; set; }
        public string PercentageText { get; set; } = "0%";
        public double PercentageValue { get; set; }
        public double BarFillValue { get; set; }
        public string Fill { get; set; } = "#1E6D78";
        public string GeometryData { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each setter goes through SetProperty, which stores the value and raises PropertyChanged only
    /// when the new value differs.
    /// </summary>
    public class ProgressPeriodGroup : ObservableObject
    {
        private string _label = string.Empty;
        private bool _isVisible = true;
        private bool _showPeriod4Bar = true;
        private int _count60To74;
        private int _count75To80;
        private int _count81To89;
        private int _count90To100;
        private int _countFinal;
        private double _height60To74;
        private double _height75To80;
        private double _height81To89;
        private double _height90To100;
        private double _heightFinal;

        public string Label
        {
            get => _label;
            set => SetProperty(ref _label, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool ShowPeriod4Bar
        {
            get => _showPeriod4Bar;
            set => SetProperty(ref _showPeriod4Bar, value);
        }

        /// <summary>
        /// Counts and heights are independent fields; this class keeps no link between a band's
        /// count and its bar height, so whoever sets them must keep them in step.
        /// </summary>
        public int Count60To74
        {
            get => _count60To74;
            set => SetProperty(ref _count60To74, value);
        }

        public int Count75To80
        {
            get => _count75To80;
            set => SetProperty(ref _count75To80, value);
        }

        public int Count81To89
        {
            get => _count81To89;
            set => SetProperty(ref _count81To89, value);
        }

        public int Count90To100
        {
            get => _count90To100;
            set => SetProperty(ref _count90To100, value);
        }

        public int CountFinal
        {
            get => _countFinal;
            set => SetProperty(ref _countFinal, value);
        }

        public double Height60To74
        {
            get => _height60To74;
            set => SetProperty(ref _height60To74, value);
        }

        public double Height75To80
        {
            get => _height75To80;
            set => SetProperty(ref _height75To80, value);
        }

        public double Height81To89
        {
            get => _height81To89;
            set => SetProperty(ref _height81To89, value);
        }

        public double Height90To100
        {
            get => _height90To100;
            set => SetProperty(ref _height90To100, value);
        }

        public double HeightFinal
        {
            get => _heightFinal;
            set => SetProperty(ref _heightFinal, value);
        }
    }
}
