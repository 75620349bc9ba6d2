/*
 * Code-behind for the item analysis view; its constructor only loads the XAML-defined layout.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace CyreDor.UI.Views
{
    public partial class ItemAnalysisView : UserControl
    {
        public ItemAnalysisView()
        {
            InitializeComponent();
        }
    }
}
