/*
 * Holds process-wide constants and shared state for the presentation window, kept as static fields
 * so every open instance reads the same values. These are the choices offered for bingo win
 * patterns and slideshow terms, a fixed service identifier and a one-slot lock for Bluetooth
 * presentation, and a native window-handle value. None of these fields depend on an instance, and
 * only the lock carries state that changes at run time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyreDor.Application.Models;
using CyreDor.Application.Services;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Services;
using CyreDor.UI.ControlPanel;
using CyreDor.UI.Dialogs;
using CyreDor.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using BrushColor = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CornerRadius = System.Windows.CornerRadius;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ItemsPanelTemplate = System.Windows.Controls.ItemsPanelTemplate;
using ListBox = System.Windows.Controls.ListBox;
using Mouse = System.Windows.Input.Mouse;
using OralRecitationPickSource = CyreDor.UI.ControlPanel.OralRecitationPickSource;
using OralRecitationPickSourceOption = CyreDor.UI.ControlPanel.OralRecitationPickSourceOption;
using OralRecitationWindow = CyreDor.UI.Dialogs.OralRecitationWindow;
using Panel = System.Windows.Controls.Panel;
using PointSlideshowApplyResult = CyreDor.UI.Services.PointSlideshowApplyResult;
using PointSlideshowBackgroundMusicOption = CyreDor.UI.Services.PointSlideshowBackgroundMusicOption;
using PointSlideshowContentOptions = CyreDor.UI.Services.PointSlideshowContentOptions;
using RadioButton = System.Windows.Controls.RadioButton;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RangeBase = System.Windows.Controls.Primitives.RangeBase;
using Rectangle = System.Windows.Shapes.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Selector = System.Windows.Controls.Primitives.Selector;
using Slider = System.Windows.Controls.Slider;
using SortDescription = System.ComponentModel.SortDescription;
using SortDirection = System.ComponentModel.ListSortDirection;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Thickness = System.Windows.Thickness;
using WpfRect = System.Windows.Rect;
using TreasureTeamAdjustment = CyreDor.UI.Services.TreasureTeamAdjustment;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace CyreDor.UI.Views;

/// <summary>
/// Presentation window for a PowerPoint deck that keeps slide navigation,
/// controls, learner tools, remote controls, and the shared status surface.
/// </summary>
public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Seven pattern choices, each pairing a BingoPattern value with the label shown for it. Array
    /// order sets the order of the choices, starting with Line and ending with FullGrid. The field
    /// is readonly, but the array's slots can still be reassigned, so code that replaces entries
    /// changes the list for every window.
    /// </summary>
    private static readonly PowerPointStandalonePresentationWindow.BingoPatternOption[] BingoPatternOptions =
    [
        new(BingoPattern.Line, "Line - any direction"),
        new(BingoPattern.Horizontal, "Horizontal line"),
        new(BingoPattern.Vertical, "Vertical line"),
        new(BingoPattern.Diagonal, "Diagonal line"),
        new(BingoPattern.FourCorners, "Four corners"),
        new(BingoPattern.Border, "Border"),
        new(BingoPattern.FullGrid, "Full grid"),
    ];
    /// <summary>
    /// Fixed identifier parsed once from a literal. Every instance and every run uses the same
    /// value, so changing it changes the identity the Bluetooth presentation feature uses.
    /// </summary>
    private static readonly Guid BluetoothPresentationService = new("7a98df36-2604-4f48-a78f-6b342f30aa11");
    /// <summary>
    /// The initial and maximum counts are both 1, so at most one caller holds it at a time. Because
    /// it is static, a second window waits on the same lease as the first. Releasing it more times
    /// than it was taken throws SemaphoreFullException.
    /// </summary>
    private static readonly SemaphoreSlim BluetoothPresentationLease = new(1, 1);
    /// <summary>
    /// Three fixed term labels in display order, exposed read-only so callers cannot add or remove
    /// terms through this reference.
    /// </summary>
    private static readonly IReadOnlyList<string> PointSlideshowTermOptions = ["Term 1", "Term 2", "Term 3"];
    /// <summary>
    /// In Win32 window-positioning calls, a handle of -1 means place the window above all
    /// non-topmost windows.
    /// </summary>
    private static readonly nint HwndTopMost = new IntPtr(-1);

    private sealed partial record BingoPatternOption(BingoPattern Pattern, string Name);
}
