using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Interfaces;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// A single HPS label editor row used by <see cref="ClassRecordTemplateMapperViewModel.HpsLabelHeaderItems"/>.
/// </summary>
public partial class ClassRecordHpsLabelEditorItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates public properties from these fields that raise PropertyChanged, so
    /// bound views refresh on each edit.
    /// </summary>
    [ObservableProperty] private int absoluteIndex;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    [ObservableProperty] private string columnName = string.Empty;
    [ObservableProperty] private string labelText = string.Empty;
}
