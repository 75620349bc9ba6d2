/*
 * Code-behind that watches whichever view model is its DataContext, keeping exactly one
 * PropertyChanged subscription that is moved when the DataContext changes and dropped on unload. A
 * non-blank StatusText is queued into the snackbar. The assessment-date picker's drop-down is
 * closed when the settings popup closes, when the view is hidden, and when it is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CyreDor.Application.ViewModels;
using MaterialDesignThemes.Wpf;

namespace CyreDor.UI.Views;

public partial class PhilIriView : UserControl
{
    /// <summary>
    /// The instance currently subscribed to, kept so the handler can be detached from it even after
    /// DataContext has moved on.
    /// </summary>
    private INotifyPropertyChanged? _observedVm;

    public PhilIriView()
    {
        InitializeComponent();
        // The view model's status messages (load, save, export) show in the snackbar.
        StatusSnackbar.MessageQueue = new SnackbarMessageQueue();
        DataContextChanged += OnDataContextChanged;

        // Close the assessment-date calendar when the view is hidden or unloaded.
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model before attaching to the new one stops a replaced view
        // model from still driving this view.
        if (_observedVm is not null)
        {
            _observedVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // A DataContext that does not raise change notifications gives null here, so nothing is
        // observed.
        _observedVm = e.NewValue as INotifyPropertyChanged;
        if (_observedVm is not null)
        {
            _observedVm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PhilIriViewModel.IsSettingsPopupOpen)
            && DataContext is PhilIriViewModel vm && !vm.IsSettingsPopupOpen)
        {
            CloseOpenCalendar();
        }

        // Blank or whitespace status text is skipped, so clearing the status never shows an empty
        // snackbar.
        if (e.PropertyName == nameof(PhilIriViewModel.StatusText)
            && DataContext is PhilIriViewModel statusVm && !string.IsNullOrWhiteSpace(statusVm.StatusText))
        {
            StatusSnackbar.MessageQueue?.Enqueue(statusVm.StatusText);
        }
    }

    // Hiding the view is another time a calendar must close.
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool visible && !visible)
        {
            CloseOpenCalendar();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CloseOpenCalendar();

        if (_observedVm is not null)
        {
            _observedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _observedVm = null;
        }
    }

    private void CloseOpenCalendar()
    {
        if (AssessmentDatePicker.IsDropDownOpen)
        {
            AssessmentDatePicker.IsDropDownOpen = false;
        }
    }
}
