/*
 * Passes the Settings screen's button clicks to SettingsViewModel and drives the shared
 * WpfBluetoothSyncService from the Bluetooth sync check box. The password and PIN boxes are read
 * when clicked and cleared only when the view model reports success. The check box takes the
 * service's state on load. Ticking it starts the service with the view model's snapshot and
 * attendance importer, clearing it stops the service, and status changes from the service are
 * written to BluetoothStatusText.
 */
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Services;

namespace CyreDor.UI.Views;

/// <summary>
/// The Settings screen: theme, Syncy, cloud and Bluetooth sync, login security, the activation
/// config and the factory reset, over SettingsViewModel.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // If this ticks the box and the Checked handler runs, StartBluetoothSyncAsync returns
        // early because the service is already enabled.
        Loaded += (_, _) => BluetoothSyncCheckBox.IsChecked = WpfBluetoothSyncService.Current.IsEnabled;
    }

    private SettingsViewModel? Settings => DataContext as SettingsViewModel;

    private async void OnSyncToCloudClick(object sender, RoutedEventArgs e)
    {
        if (Settings is { } settings)
        {
            await settings.SyncToCloudAsync();
        }
    }

    private async void OnChangePasswordClick(object sender, RoutedEventArgs e)
    {
        if (Settings is { } settings
            && await settings.ChangeLoginPasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password, ConfirmPasswordBox.Password))
        {
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
        }
    }

    private void OnSavePinClick(object sender, RoutedEventArgs e)
    {
        if (Settings?.SaveLoginPin(CurrentPasswordBox.Password, PinBox.Password, ConfirmPinBox.Password) == true)
        {
            PinBox.Clear();
            ConfirmPinBox.Clear();
        }
    }

    private void OnRemovePinClick(object sender, RoutedEventArgs e)
    {
        Settings?.RemoveLoginPin(CurrentPasswordBox.Password);
    }

    private void OnBluetoothSyncChecked(object sender, RoutedEventArgs e)
    {
        _ = StartBluetoothSyncAsync();
    }

    private void OnBluetoothSyncUnchecked(object sender, RoutedEventArgs e)
    {
        WpfBluetoothSyncService.Current.Stop();
    }

    /// <summary>
    /// Starts the phone sync with the snapshot and attendance import that SettingsViewModel
    /// provides; a failure unticks the box and shows why.
    /// </summary>
    private async Task StartBluetoothSyncAsync()
    {
        var sync = WpfBluetoothSyncService.Current;
        // Removing before adding keeps a single subscription however often the box is ticked.
        sync.StatusChanged -= OnBluetoothStatusChanged;
        sync.StatusChanged += OnBluetoothStatusChanged;
        // Returns when the service already runs or the view model offers no snapshot provider. The
        // status handler stays attached either way.
        if (sync.IsEnabled || Settings is not { BluetoothSnapshotProvider: { } snapshot } settings)
        {
            return;
        }

        try
        {
            // A snapshot provider that returns null is replaced with an empty object.
            await sync.StartAsync(() => snapshot() ?? new object(), Dispatcher, settings.BluetoothAttendanceImporter);
        }
        catch (Exception ex)
        {
            BluetoothSyncCheckBox.IsChecked = false;
            BluetoothStatusText.Text = ex.Message;
        }
    }

    private void OnBluetoothStatusChanged()
    {
        // StatusChanged may be raised off the UI thread, so the text is set through the
        // dispatcher.
        Dispatcher.BeginInvoke(() => BluetoothStatusText.Text = WpfBluetoothSyncService.Current.Status);
    }
}
