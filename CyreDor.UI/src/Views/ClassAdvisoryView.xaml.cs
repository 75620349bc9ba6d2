/*
 * Shows or collapses the male and female select columns depending on the main view model's class
 * advisory edit mode. That view model comes from a ClassAdvisoryViewModel DataContext, and its
 * PropertyChanged is watched until the DataContext changes or the control unloads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class ClassAdvisoryView : UserControl
{
    /// <summary>
    /// Kept so the handler is detached from the same instance it was attached to.
    /// </summary>
    private MainViewModel? _mainViewModel;

    public ClassAdvisoryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // With no DataContext yet this collapses both columns.
        UpdateSelectColumnVisibility();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach first so a replaced DataContext no longer drives these columns.
        if (_mainViewModel is not null)
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;

        _mainViewModel = (e.NewValue as ClassAdvisoryViewModel)?.Main;

        if (_mainViewModel is not null)
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

        UpdateSelectColumnVisibility();
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsClassAdvisoryEditMode))
            UpdateSelectColumnVisibility();
    }

    private void UpdateSelectColumnVisibility()
    {
        // A null view model and a false flag both give Collapsed.
        var visibility = _mainViewModel?.IsClassAdvisoryEditMode == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        MaleSelectColumn.Visibility   = visibility;
        FemaleSelectColumn.Visibility = visibility;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribes only when nothing is held, so a second handler is not attached after
        // DataContextChanged already did.
        if (_mainViewModel is null)
        {
            _mainViewModel = (DataContext as ClassAdvisoryViewModel)?.Main;

            if (_mainViewModel is not null)
                _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        }

        UpdateSelectColumnVisibility();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
            // Cleared so a later Loaded subscribes again.
            _mainViewModel = null;
        }
    }
}
