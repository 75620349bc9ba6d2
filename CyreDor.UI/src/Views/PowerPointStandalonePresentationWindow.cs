/*
 * Declares immutable records for one slide's content: an image path, notes, and videos placed by
 * position and size, with the optional parts defaulting to null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;
using Microsoft.Win32;
using Shapes = System.Windows.Shapes;

namespace CyreDor.UI.Views;

public sealed record PowerPointSlideContent(
    string? ImagePath = null,
    IReadOnlyList<PowerPointSlideVideo>? Videos = null,
    string? Notes = null);

public sealed record PowerPointSlideVideo(
    string FilePath,
    double Left,
    double Top,
    double Width,
    double Height);
