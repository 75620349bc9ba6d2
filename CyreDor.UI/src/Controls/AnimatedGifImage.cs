using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CyreDor.UI.Controls;

/// <summary>
/// Shows a GIF and plays its frames in a loop at the delays the file gives. GifPath is a file
/// path; a relative one is read from the program's folder (for example "Assets/mascot/syncy-idle.gif").
/// A missing or unreadable file shows nothing.
/// </summary>
public class AnimatedGifImage : Image
{
    public static readonly DependencyProperty GifPathProperty = DependencyProperty.Register(
        nameof(GifPath), typeof(string), typeof(AnimatedGifImage),
        new FrameworkPropertyMetadata(string.Empty, (d, _) => ((AnimatedGifImage)d).LoadGif()));

    // A frame without a delay, or with one under 20 ms, is shown for 100 ms, as browsers do.
    private static readonly TimeSpan DefaultFrameDelay = TimeSpan.FromMilliseconds(100);

    private readonly DispatcherTimer frameTimer = new();
    private readonly List<(BitmapSource Frame, TimeSpan Delay)> frames = [];
    private int frameIndex;

    public AnimatedGifImage()
    {
        Stretch = Stretch.Uniform;
        frameTimer.Tick += (_, _) => ShowNextFrame();
        Unloaded += (_, _) => frameTimer.Stop();
        Loaded += (_, _) =>
        {
            if (frames.Count > 1)
                frameTimer.Start();
        };
    }

    public string GifPath
    {
        get => (string)GetValue(GifPathProperty);
        set => SetValue(GifPathProperty, value);
    }

    private void LoadGif()
    {
        frameTimer.Stop();
        frames.Clear();
        frameIndex = 0;
        Source = null;

        var path = GifPath;
        if (string.IsNullOrWhiteSpace(path))
            return;

        var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
        if (!File.Exists(fullPath))
            return;

        try
        {
            using var stream = File.OpenRead(fullPath);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            foreach (var frame in decoder.Frames)
                frames.Add((frame, ReadDelay(frame)));
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or FileFormatException)
        {
            frames.Clear();
            return;
        }

        if (frames.Count == 0)
            return;

        Source = frames[0].Frame;
        if (frames.Count > 1)
        {
            frameTimer.Interval = frames[0].Delay;
            frameTimer.Start();
        }
    }

    private void ShowNextFrame()
    {
        if (frames.Count == 0)
        {
            frameTimer.Stop();
            return;
        }

        frameIndex = (frameIndex + 1) % frames.Count;
        Source = frames[frameIndex].Frame;
        frameTimer.Interval = frames[frameIndex].Delay;
    }

    /// <summary>The GIF graphic control extension gives the delay in hundredths of a second.</summary>
    private static TimeSpan ReadDelay(BitmapFrame frame)
    {
        if (frame.Metadata is BitmapMetadata metadata
            && metadata.GetQuery("/grctlext/Delay") is ushort hundredths
            && hundredths >= 2)
        {
            return TimeSpan.FromMilliseconds(hundredths * 10);
        }

        return DefaultFrameDelay;
    }
}
