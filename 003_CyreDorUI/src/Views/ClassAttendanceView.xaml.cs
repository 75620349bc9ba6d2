using System.Windows.Controls;
using System.Windows.Input;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Attendance screen: the properties and commands of ClassAttendanceViewModel, bound.
/// </summary>
public partial class ClassAttendanceView : UserControl
{
    public ClassAttendanceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A keyboard-wedge RFID reader types the card number and presses Enter; each scan goes to
    /// ProcessRfidScan and the box is cleared for the next card.
    /// </summary>
    private void OnRfidScanKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ClassAttendanceViewModel attendance)
        {
            return;
        }

        var scan = RfidScanTextBox.Text;
        RfidScanTextBox.Clear();
        if (!string.IsNullOrWhiteSpace(scan))
        {
            attendance.ProcessRfidScan(scan);
        }
    }
}
