/*
 * Shows a dialog of slide previews so the user can pick where a presentation starts. The
 * constructor turns each slide into a preview item that carries its zero-based position, then
 * preselects the requested slide. Start, a double-click or Enter stores the chosen position in
 * SelectedSlideIndex and closes with true. Cancel or Escape closes with false. Pressing on
 * non-interactive areas drags the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

public partial class PowerPointSlidePickerWindow : Window
{
    private readonly IReadOnlyList<SlidePreviewItem> slideItems;

    public PowerPointSlidePickerWindow(IReadOnlyList<PowerPointSlideContent> slides, int currentSlideIndex, string presentationTitle)
    {
        InitializeComponent();

        // The label is one-based while SlideIndex stays zero-based, so index 2 shows "Slide 3".
        slideItems = slides
            .Select(static (slide, index) => new SlidePreviewItem(index, slide.ImagePath, $"Slide {index + 1}"))
            .ToList();

        TitleText.Text = string.IsNullOrWhiteSpace(presentationTitle) ? "Choose Slide" : presentationTitle.Trim();
        SubtitleText.Text = $"{slideItems.Count} slide{(slideItems.Count == 1 ? string.Empty : "s")} - choose where to begin";
        SlideListBox.ItemsSource = slideItems;

        if (slideItems.Count > 0)
        {
            // Clamping keeps the preselection valid: with 5 slides, 9 selects index 4 and -2
            // selects 0.
            SlideListBox.SelectedIndex = Math.Clamp(currentSlideIndex, 0, slideItems.Count - 1);
            SelectedSlideIndex = SlideListBox.SelectedIndex;
        }
        else
        {
            SlideListBox.SelectedIndex = -1;
            SelectedSlideIndex = -1;
        }

        StartHereButton.IsEnabled = slideItems.Count > 0;
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Only the constructor and ConfirmSelection set this, so after a cancel it still holds the
    /// preselected index, or -1 when there are no slides.
    /// </summary>
    public int SelectedSlideIndex { get; private set; }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        SlideListBox.Focus();
        Keyboard.Focus(SlideListBox);
        if (SlideListBox.SelectedItem is not null)
        {
            // Deferring to ApplicationIdle runs the scroll after pending layout work.
            Dispatcher.BeginInvoke(new Action(() => SlideListBox.ScrollIntoView(SlideListBox.SelectedItem)), DispatcherPriority.ApplicationIdle);
        }
    }

    private void OnStartHereClick(object sender, RoutedEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnSlideListMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SlideListBox.SelectedItem is SlidePreviewItem)
        {
            ConfirmSelection();
        }
    }

    /// <summary>
    /// The preview stage catches Enter and Escape before the focused list sees them. Enter is
    /// marked handled even when nothing is selected.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                ConfirmSelection();
                e.Handled = true;
                return;
            case Key.Escape:
                DialogResult = false;
                e.Handled = true;
                return;
        }

        base.OnPreviewKeyDown(e);
    }

    private void ConfirmSelection()
    {
        // With no selection the dialog simply stays open.
        if (SlideListBox.SelectedItem is not SlidePreviewItem selectedItem)
        {
            return;
        }

        SelectedSlideIndex = selectedItem.SlideIndex;
        DialogResult = true;
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on buttons, the list, its items or scrollbars keep their normal behaviour and do
        // not start a drag.
        if (e.ButtonState != MouseButtonState.Pressed || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        // DragMove throws InvalidOperationException when the left button is not down, and that
        // case is ignored.
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static bool IsInteractiveDragSource(object? source)
    {
        // Walks up the visual tree from the pressed element, so any matching ancestor counts. A
        // source that is not a DependencyObject yields false.
        DependencyObject? current = source as DependencyObject;
        while (current is not null)
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase
                || current is System.Windows.Controls.ListBox
                || current is System.Windows.Controls.ListBoxItem
                || current is System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private sealed record SlidePreviewItem(int SlideIndex, string ImagePath, string Label);
}
