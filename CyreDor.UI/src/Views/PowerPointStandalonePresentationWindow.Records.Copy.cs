/*
 * Declares the small immutable record types nested in the presentation window's partial class.
 * They carry bingo pattern choices, group picker keys, group display data, monitor bounds and
 * random picker history. Because they are records, two instances with the same values in every
 * positional field compare as equal.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyreDor.Application.Attendances;
using CyreDor.Application.Assessments;
using CyreDor.Application.Classes;
using CyreDor.Application.Common.Models;
using CyreDor.Application.Core;
using CyreDor.Application.Media;
using CyreDor.Application.Services;
using CyreDor.Application.Services.Facades;
using CyreDor.Application.Students;
using CyreDor.Application.Tasks;
using CyreDor.Application.ViewModels;
using CyreDor.Infrastructure.Services;
using CyreDor.UI.ViewModels;
using CyreDor.UI.Services;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Pairs a bingo pattern with the name shown for it.
    /// </summary>
    private sealed record BingoPatternOption(BingoPattern Pattern, string Name);
    /// <summary>
    /// Holds a history key and a term key. Two contexts are equal only when both keys match.
    /// </summary>
    private sealed record GroupPickerSelectionContext(string HistoryKey, string TermKey);
    /// <summary>
    /// Unlike the other records here, this one is public. The colour is kept as hex text.
    /// </summary>
    public sealed record PresentationGroupDisplayItem(string Name, string ColorHex);
    /// <summary>
    /// Gives a monitor's position and size as doubles, plus whether it is the primary monitor.
    /// </summary>
    private sealed record DisplayMonitorBounds(double Left, double Top, double Width, double Height, bool IsPrimary);
    /// <summary>
    /// Records one random pick: the number, the chosen name and when it was selected.
    /// </summary>
    private sealed record PowerPointRandomPickerHistoryEntry(int Number, string Name, DateTime SelectedAt);
}
