/*
 * Builds the treasure controller bar in code and adds it to the presentation overlay. Also packs
 * the visible bingo board's state into a compact object for the Bluetooth remote. The bar's combo
 * boxes, board grid and popup text boxes are internal members, so other parts of the window can
 * fill and read them. The treasurePrevious fields hold a visibility and an enabled flag for each
 * of the other bars. The nested classes ha, hb and hc chain a connection, a session on it and a
 * request on that session, each holding the one before, so a request reaches the window through
 * bmw.bmt.bmr.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CyreDor.Application.Services;
using CyreDor.UI.Services;
using Windows.Devices.Bluetooth;

namespace CyreDor.UI.Views;

/// <summary>
/// The treasure controller bar, the bingo state sent to the phone, and the parts of the Bluetooth
/// connection that its handler keeps per connection, session and request.
/// </summary>
public partial class PowerPointStandalonePresentationWindow
{
    private TreasureHuntingWindow? activeTreasureWindow;
    private TreasureHuntingWindow? controlledTreasureWindow;
    private bool isSyncingTreasureControls;
    private Visibility treasurePreviousRandomPickerBar;
    private Visibility treasurePreviousTimerBar;
    private Visibility treasurePreviousPointSlideshowBar;
    private Visibility treasurePreviousOralRecitationBar;
    private Visibility treasurePreviousBingoBar;
    private bool treasurePreviousRandomPickerEnabled;
    private bool treasurePreviousTimerEnabled;
    private bool treasurePreviousPointSlideshowEnabled;
    private bool treasurePreviousOralRecitationEnabled;
    private bool treasurePreviousBingoEnabled;

    internal Border TreasureControlBar;
    internal ComboBox TreasureControllerClassComboBox;
    internal ComboBox TreasureControllerTermComboBox;
    internal TextBlock TreasureControllerStatusText;
    internal TextBlock TreasureControllerCountText;
    internal StackPanel TreasureControllerTeamsPanel;
    internal UniformGrid TreasureControllerBoardGrid;
    internal Button TreasureControllerUndoButton;
    internal Popup TreasureControllerSettingsPopup;
    internal TextBox TreasureControllerPlusValuesTextBox;
    internal TextBox TreasureControllerMinusValuesTextBox;

    /// <summary>
    /// Creates every control of the bar and wires its handlers. The class and term combo boxes
    /// share OnTreasureContextSelectionChanged, so a change in either raises the same handler. The
    /// fields are null until this runs.
    /// </summary>
    private void BuildTreasureControlBar()
    {
        TreasureControllerClassComboBox = new ComboBox();
        TreasureControllerClassComboBox.SelectionChanged += OnTreasureContextSelectionChanged;
        TreasureControllerTermComboBox = new ComboBox();
        TreasureControllerTermComboBox.SelectionChanged += OnTreasureContextSelectionChanged;
        var settingsButton = CreateButton("Points...", OnTreasureSettingsClick);
        var closeButton = CreateButton("Close", OnTreasureCloseClick);
        TreasureControllerStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        TreasureControllerCountText = new TextBlock();
        TreasureControllerTeamsPanel = new StackPanel { Orientation = Orientation.Horizontal };
        TreasureControllerBoardGrid = new UniformGrid();
        TreasureControllerUndoButton = CreateButton("Undo", OnTreasureUndoClick);
        var newMapButton = CreateButton("New map", OnTreasureNewMapClick);

        TreasureControllerPlusValuesTextBox = new TextBox();
        TreasureControllerMinusValuesTextBox = new TextBox();
        // StaysOpen set to false lets the points popup close when a click lands outside it, and
        // PlacementTarget drops it below the Points... button.
        TreasureControllerSettingsPopup = new Popup
        {
            PlacementTarget = settingsButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = CreatePopupBorder(CreatePanel(Orientation.Vertical,
                new TextBlock { Text = "Plus values" }, TreasureControllerPlusValuesTextBox,
                new TextBlock { Text = "Minus values" }, TreasureControllerMinusValuesTextBox,
                CreateButton("Save", OnTreasureSaveValuesClick)))
        };
        // PreviewKeyDown tunnels, so key presses meant for the plus and minus boxes pass through
        // OnTreasureSettingsPreviewKeyDown first.
        TreasureControllerSettingsPopup.PreviewKeyDown += OnTreasureSettingsPreviewKeyDown;

        // From top to bottom the bar holds: a row with class, term, Points... (with its popup) and
        // Close; the status and count lines; the team row; the board grid; then Undo and New map.
        TreasureControlBar = CreateControlBar(CreatePanel(Orientation.Vertical,
            CreatePanel(Orientation.Horizontal, TreasureControllerClassComboBox, TreasureControllerTermComboBox,
                settingsButton, TreasureControllerSettingsPopup, closeButton),
            TreasureControllerStatusText,
            TreasureControllerCountText,
            TreasureControllerTeamsPanel,
            TreasureControllerBoardGrid,
            CreatePanel(Orientation.Horizontal, TreasureControllerUndoButton, newMapButton)));
        // The bar shows only once it is a child of the overlay host.
        PresentationControlOverlayHost.Children.Add(TreasureControlBar);
    }

    /// <summary>
    /// Groups are numbered from 1 in list order, as ApplyPresentationBingoCommand expects. A hidden
    /// board is reported as closed, with an empty key.
    /// </summary>
    private object GetPresentationRemoteBingoState()
    {
        // A board window that exists but is hidden counts as no board. State then stays null, and
        // every field below falls back to its closed value.
        var window = controlledBingoWindow is { IsVisible: true } ? controlledBingoWindow : null;
        var state = window?.GetPresentationState();
        var encoded = new List<object>();
        // Each group's UTF-8 JSON size plus one byte is added before the checks, so the group that
        // would cross 2800 is itself left out. Example: groups of 90 bytes add 91 each; the 31st
        // brings the total to 2821 and stops the loop, leaving 30.
        var payloadBytes = 0;
        foreach (var group in state?.Groups ?? Array.Empty<BingoPresentationGroup>())
        {
            var payload = new
            {
                number = group.Number,
                name = RemoteOralText(group.Name, 120),
                color = RemoteBingoColor(group.Color),
                textColor = RemoteBingoColor(group.TextColor)
            };
            // The same limits as the treasure teams: 2800 bytes or 100 groups.
            payloadBytes += JsonSerializer.SerializeToUtf8Bytes(payload, PresentationBluetoothProtocol.Json).Length + 1;
            if (payloadBytes > 2800) break;
            // This check comes after the byte check, so no more than 100 groups are kept even when
            // each one is small.
            if (encoded.Count == 100) break;
            encoded.Add(payload);
        }

        // Maps a group name to its number, ignoring letter case. The selected group and the cell
        // owners are looked up through it.
        var numbers = (state?.Groups ?? Array.Empty<BingoPresentationGroup>())
            .ToDictionary(group => group.Name, group => group.Number, StringComparer.OrdinalIgnoreCase);
        // classIndex is the position of the board's class in GetRemoteClasses, or -1 when no board
        // is shown or no class matches. term turns Term 3 into 3, Term 2 into 2, and anything
        // else, including no board, into 1. groups holds only the groups that fit, while
        // groupCount gives the full count. ownerNumbers has one entry per cell, 0 when the cell is
        // unowned or its owner is not a known group. winning lists the numbers of the winning
        // cells.
        return new
        {
            version = 1,
            open = state is not null,
            bingoKey = state is null ? string.Empty : remoteBingoKey,
            classIndex = state is null ? -1 : GetRemoteClasses().FindIndex(option =>
                string.Equals(option.ClassName, state.ClassName, StringComparison.OrdinalIgnoreCase)),
            term = state?.TermKey == "Term 3" ? 3 : state?.TermKey == "Term 2" ? 2 : 1,
            pattern = (int)(state?.Pattern ?? BingoPattern.Line),
            lineLength = state?.LineLength ?? 0,
            rows = state?.Rows ?? 0,
            columns = state?.Columns ?? 0,
            groups = encoded,
            groupCount = state?.Groups.Count ?? 0,
            selectedGroup = state?.SelectedGroup is { } selected ? numbers.GetValueOrDefault(selected) : 0,
            ownerNumbers = state?.Cells.Select(cell => cell.OwnerName is null ? 0 : numbers.GetValueOrDefault(cell.OwnerName)).ToArray() ?? Array.Empty<int>(),
            winning = state?.Cells.Where(cell => cell.IsWinning).Select(cell => cell.Number).ToArray() ?? Array.Empty<int>(),
            canUndo = state?.CanUndo == true,
            canRedo = state?.CanRedo == true,
            hasClaimedSquares = state?.HasClaimedSquares == true,
            status = RemoteOralText(state?.Status, 350)
        };
    }

    /// <summary>
    /// One Bluetooth connection: the window and the token that stops it.
    /// </summary>
    private sealed class ha
    {
        /// <summary>
        /// bms reads bmr directly, so bmr has to be assigned before the connection ends.
        /// </summary>
        internal PowerPointStandalonePresentationWindow bmr = null!;
        internal CancellationToken token;

        /// <summary>
        /// Runs when the connection ends. While Bluetooth stays on, the button waits for the next
        /// phone.
        /// </summary>
        internal void bms()
        {
            // A non-null bluetoothCancellation means Bluetooth control is still on; otherwise the
            // tooltip is left unchanged.
            if (bmr.bluetoothCancellation is not null)
            {
                bmr.BluetoothRemoteButton.ToolTip =
                    "Waiting for a paired phone. Click to disable Bluetooth control.";
            }
        }
    }

    /// <summary>
    /// One accepted session on a connection: the paired device, its hello and the commands it has
    /// sent.
    /// </summary>
    private sealed class hb
    {
        /// <summary>
        /// bmt links the session back to its connection and, through bmr, to the window. As a
        /// HashSet, applied stores each Guid once.
        /// </summary>
        internal ha bmt = null!;
        internal BluetoothDevice? device;
        internal PresentationBluetoothRequest hello = null!;
        internal HashSet<Guid> applied = null!;

        /// <summary>
        /// Runs on the UI thread. Only a paired phone whose hello names the teacher of this
        /// session, who is still signed in, is accepted.
        /// </summary>
        internal bool bmu()
        {
            // The paired flag is false when device is null, and a signed-out teacher gives a null
            // current username. CanAutomaticallyAllowPairedPhone weighs these with the hello and
            // the session's username.
            return PresentationBluetoothProtocol.CanAutomaticallyAllowPairedPhone(
                device?.DeviceInformation.Pairing.IsPaired == true,
                hello,
                bmt.bmr.bluetoothUsername,
                LoginSecurityService.CurrentUser?.Username);
        }

        internal void bmv()
        {
            // The connected text, the counterpart of the waiting text that bms sets on the same
            // button.
            bmt.bmr.BluetoothRemoteButton.ToolTip = "Phone connected. Click to disable Bluetooth control.";
        }
    }

    /// <summary>
    /// One request on a session, with the deadline its UI work must meet.
    /// </summary>
    private sealed partial class hc
    {
        internal hb bmw = null!;
        internal PresentationBluetoothRequest request = null!;
        /// <summary>
        /// A CancellationTokenSource, so the UI work for this request can be cancelled through its
        /// token once the deadline passes.
        /// </summary>
        internal CancellationTokenSource deadline = null!;
    }
}
