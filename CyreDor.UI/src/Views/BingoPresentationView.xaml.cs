/*
 * Defines one colored, numbered group entry for bingo presentation: a name, number, background and
 * text brushes, a summary line, and whether it is currently selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using WpfFontFamily = System.Windows.Media.FontFamily;

namespace CyreDor.UI.Views
{
    public sealed record BingoPresentationGroup(
        string Name,
        int Number,
        Brush Color,
        Brush TextColor,
        string Summary,
        bool IsSelected);
}
