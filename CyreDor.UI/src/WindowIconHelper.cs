/*
 * Gives a window the embedded application icon as a WPF image and as native 16- and 32-pixel icon
 * handles set on both the window and its window class. ApplyTo assigns the WPF icon and hooks
 * SourceInitialized and Closed. It applies the native icons at once if a handle already exists;
 * otherwise SourceInitialized does it. Each window's copied handles are stored in a weak table
 * keyed by that window. They are destroyed when the window closes or before replacement handles
 * are stored.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CyreDor.UI;

internal static class WindowIconHelper
{
    private static readonly Uri AppIconUri = new("pack://application:,,,/Assets/app_icon.ico", UriKind.Absolute);
    /// <summary>
    /// Weak keys let an entry disappear along with its window instead of keeping the window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, NativeIconHandles> WindowIconHandles = new();

    private const int IconSmall = 0;
    private const int IconBig = 1;
    private const int WmSetIcon = 0x0080;
    private const int GclpHIcon = -14;
    private const int GclpHIconSm = -34;

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "CopyIcon", SetLastError = true)]
    private static extern nint CopyIcon(nint hIcon);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtr", SetLastError = true)]
    private static extern nint SetClassLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetClassLong", SetLastError = true)]
    private static extern int SetClassLong32(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    public static void ApplyTo(Window window)
    {
        try
        {
            window.Icon = BitmapFrame.Create(AppIconUri);
            // Removing before adding keeps a single subscription when ApplyTo runs more than once
            // for the same window.
            window.SourceInitialized -= OnSourceInitialized;
            window.SourceInitialized += OnSourceInitialized;
            window.Closed -= OnWindowClosed;
            window.Closed += OnWindowClosed;

            // The handle is zero until the window's native source exists; in that case the
            // SourceInitialized hook applies the icons later.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != nint.Zero)
            {
                ApplyNativeTaskbarIcons(window);
            }
        }
        catch
        {
            // Keep the app startup resilient if icon loading fails on an unusual system profile.
        }
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            ApplyNativeTaskbarIcons(window);
        }
    }

    private static void ApplyNativeTaskbarIcons(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero)
        {
            return;
        }

        // Each size is loaded separately so the small and big icon slots each receive a matching
        // image.
        var smallIcon = CreateIconHandle(16, 16);
        var bigIcon = CreateIconHandle(32, 32);

        // If only one size loads, only that slot is updated below.
        if (smallIcon == nint.Zero && bigIcon == nint.Zero)
        {
            return;
        }

        // Free any previous handles first. ConditionalWeakTable.Add throws if the window is
        // already a key.
        DisposeStoredHandles(window);
        WindowIconHandles.Add(window, new NativeIconHandles(smallIcon, bigIcon));

        if (smallIcon != nint.Zero)
        {
            SendMessage(hwnd, WmSetIcon, new nint(IconSmall), smallIcon);
            // Setting the class icon affects every window of this window class, not just this one.
            SetClassLongPtr(hwnd, GclpHIconSm, smallIcon);
        }

        if (bigIcon != nint.Zero)
        {
            SendMessage(hwnd, WmSetIcon, new nint(IconBig), bigIcon);
            SetClassLongPtr(hwnd, GclpHIcon, bigIcon);
        }
    }

    private static nint CreateIconHandle(int width, int height)
    {
        var resource = System.Windows.Application.GetResourceStream(AppIconUri);
        if (resource?.Stream == null)
        {
            return nint.Zero;
        }

        // The Icon constructor picks the image in the .ico closest to the requested size.
        using var stream = resource.Stream;
        using var icon = new Icon(stream, width, height);

        // The managed Icon is disposed when the method returns, so its handle is copied. The copy
        // is owned here and freed later with DestroyIcon.
        return CopyIcon(icon.Handle);
    }

    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            DisposeStoredHandles(window);
        }
    }

    private static void DisposeStoredHandles(Window window)
    {
        if (!WindowIconHandles.TryGetValue(window, out var handles))
        {
            return;
        }

        // Remove the entry before destroying the handles so a later lookup never returns destroyed
        // handles.
        WindowIconHandles.Remove(window);
        handles.Dispose();
    }

    private static nint SetClassLongPtr(nint hwnd, int index, nint value)
    {
        // 32-bit user32 exports only SetClassLong, which takes a 32-bit value; 64-bit processes
        // call the SetClassLongPtr export.
        return IntPtr.Size == 8
            ? SetClassLongPtr64(hwnd, index, value)
            : new nint(SetClassLong32(hwnd, index, value.ToInt32()));
    }

    private sealed class NativeIconHandles : IDisposable
    {
        private readonly List<nint> _handles;

        public NativeIconHandles(nint smallIcon, nint bigIcon)
        {
            // Only nonzero handles are kept, so Dispose never passes zero to DestroyIcon.
            _handles = new List<nint>(2);

            if (smallIcon != nint.Zero)
            {
                _handles.Add(smallIcon);
            }

            if (bigIcon != nint.Zero)
            {
                _handles.Add(bigIcon);
            }
        }

        public void Dispose()
        {
            foreach (var handle in _handles)
            {
                DestroyIcon(handle);
            }

            // Clearing the list makes a second Dispose call do nothing.
            _handles.Clear();
        }
    }
}
