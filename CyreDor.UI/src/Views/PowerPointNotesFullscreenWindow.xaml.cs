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
        // The notes hold the focus, so the keys they do not use go on to the presenter that owns
        // them; the clicker then still moves the slides.
        PreviewKeyDown += (_, e) =>
        {
            e.Handled = HandleClickerKey(e.Key);
            if (!e.Handled)
                (Owner as PowerPointStandalonePresentationWindow)?.OnWindowKeyDown(this, e);
        };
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
    /// presenter's key handler.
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
