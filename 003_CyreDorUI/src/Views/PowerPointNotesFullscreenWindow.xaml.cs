using System.Windows;
using System.Windows.Input;

namespace CyreDor.UI.Views;

/// <summary>
/// Shows the current slide's notes over the presenter window. The presenter refreshes it with
/// SetNotes on each slide change and forwards clicker keys through HandleClickerKey.
/// </summary>
public partial class PowerPointNotesFullscreenWindow : Window
{
    public PowerPointNotesFullscreenWindow(string title, string notes)
    {
        InitializeComponent();
        SetNotes(title, notes, true);
        PreviewKeyDown += (_, e) => e.Handled = HandleClickerKey(e.Key);
    }

    /// <summary>
    /// resetScroll brings a new slide's notes back to the top.
    /// </summary>
    public void SetNotes(string title, string notes, bool resetScroll)
    {
        NotesTitleText.Text = title;
        NotesText.Text = notes;
        if (resetScroll)
            NotesScrollViewer.ScrollToTop();
    }

    public void ActivateForClicker()
    {
        Activate();
        Focus();
    }

    /// <summary>
    /// Escape closes the notes and the arrow keys scroll them; any other key is left to the
    /// presenter, so the clicker still moves the slides.
    /// </summary>
    public bool HandleClickerKey(Key key)
    {
        switch (key)
        {
            case Key.Escape:
                Close();
                return true;
            case Key.Up:
                NotesScrollViewer.LineUp();
                return true;
            case Key.Down:
                NotesScrollViewer.LineDown();
                return true;
            default:
                return false;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
