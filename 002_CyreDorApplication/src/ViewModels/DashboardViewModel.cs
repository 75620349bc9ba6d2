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

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// Plain properties with no change notification: edits made after a row is bound do not appear
    /// until the row object is replaced.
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
        /// <summary>
        /// Starts as an empty array rather than null, so a binding can enumerate badges on any row.
        /// </summary>
        public IReadOnlyList<KpiStatusBadge> StatusBadges { get; set; } = System.Array.Empty<KpiStatusBadge>();
    }

    public class KpiStatusBadge
    {
        public string Label { get; set; } = string.Empty;
        public string Initials { get; set; } = "ST";
        public string BadgeColorHex { get; set; } = "#1E6D78";
    }

    /// <summary>
    /// Raises no change notifications, and PercentageText is not derived from PercentageValue here;
    /// callers keep the two in agreement.
    /// </summary>
    public class DashboardPieSlice
    {
        public string Label { get; set; } = string.Empty;
        public int Value { get; set; }
        /// <summary>
        /// The "0%" default matches the zero Value and PercentageValue of a fresh slice.
        /// </summary>
        public string PercentageText { get; set; } = "0%";
        public double PercentageValue { get; set; }
        public double BarFillValue { get; set; }
        public string Fill { get; set; } = "#1E6D78";
        public string GeometryData { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each setter goes through SetProperty, which raises PropertyChanged only when the value
    /// actually changes, so assigning the same count or height again does not refresh bindings.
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

        /// <summary>
        /// Heights are stored apart from the counts; setting a count never recomputes its height,
        /// so whoever fills a group must set both to keep the bars in step with the numbers.
        /// </summary>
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
