/*
 * Declares three nested records for the presentation window; each compares by value across all its
 * positional fields.
 */
using System;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using CyreDor.UI.Services;
using WinRT.Interop;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using CyreDor.Application.ViewModels;
using QRCoder;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Public, unlike the other two, so code outside the window can name it.
    /// </summary>
    public sealed record PresentationGroupDisplayItem(string Name, string ColorHex);
    private sealed record DisplayMonitorBounds(
        double Left,
        double Top,
        double Width,
        double Height,
        bool IsPrimary);
    /// <summary>
    /// SelectedAt joins equality, so repeat picks of one number and name stay distinct.
    /// </summary>
    private sealed record PowerPointRandomPickerHistoryEntry(int Number, string Name, DateTime SelectedAt);
}
