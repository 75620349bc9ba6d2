/*
 * Shows the male and female select columns only while the main view model's
 * IsClassAdvisoryEditMode is true, and collapses them otherwise. The main view model is taken from
 * a ClassAdvisoryViewModel DataContext, and its PropertyChanged is watched. Visibility is
 * refreshed on DataContext change, load and edit-mode change. Unload drops the subscription and
 * clears the field, so the next load subscribes again.
 */
using CyreDor.Application.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AppMainViewModel = CyreDor.Application.ViewModels.MainViewModel;

namespace CyreDor.UI.Views;

public partial class ClassAdvisoryView : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a ClassAdvisoryViewModel, or after unload.
    /// </summary>
    private AppMainViewModel? _mainViewModel;

    public ClassAdvisoryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // With no view model yet, this starts both columns collapsed.
        UpdateSelectColumnVisibility();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model first means the handler is never attached to two
        // instances at once.
        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
        }

        _mainViewModel = (e.NewValue as ClassAdvisoryViewModel)?.Main;
        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        }

        UpdateSelectColumnVisibility();
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppMainViewModel.IsClassAdvisoryEditMode))
        {
            UpdateSelectColumnVisibility();
        }
    }

    private void UpdateSelectColumnVisibility()
    {
        // Comparing to true makes a null view model count as not editing, so the columns collapse.
        Visibility selectColumnVisibility = _mainViewModel?.IsClassAdvisoryEditMode == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        MaleSelectColumn.Visibility = selectColumnVisibility;
        FemaleSelectColumn.Visibility = selectColumnVisibility;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Skipped when already subscribed, so a load without an earlier unload does not attach the
        // handler twice.
        if (_mainViewModel is null)
        {
            // Listen again when shown again after an unload, as the DataContext did not change.
            _mainViewModel = (DataContext as ClassAdvisoryViewModel)?.Main;
            if (_mainViewModel is not null)
            {
                _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            }
        }

        UpdateSelectColumnVisibility();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
            _mainViewModel = null;
        }
    }
}
