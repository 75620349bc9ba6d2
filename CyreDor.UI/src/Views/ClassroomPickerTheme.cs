/*
 * Swaps a window's existing resource values for those in a named light-palette XAML dictionary,
 * but only while the app's theme mode is Light Mode, and reports whether it did.
 */
using System;
using System.Windows;

namespace CyreDor.UI.Views
{
    internal static class ClassroomPickerTheme
    {
        internal static bool ApplyLightPalette(Window window, string paletteName = "ClassroomPickerLightPalette")
        {
            if (!string.Equals(App.CurrentThemeMode, "Light Mode", StringComparison.OrdinalIgnoreCase))
            {
                // Any other mode leaves the window's resources untouched.
                return false;
            }

            var paletteDictionary = new ResourceDictionary
            {
                Source = new Uri($"/CyreDor.UI;component/Views/{paletteName}.xaml", UriKind.Relative)
            };

            foreach (var key in paletteDictionary.Keys)
            {
                // Only keys the window already declares are overwritten; extra palette keys are
                // skipped.
                if (window.Resources.Contains(key))
                {
                    window.Resources[key] = paletteDictionary[key];
                }
            }

            return true;
        }
    }
}
