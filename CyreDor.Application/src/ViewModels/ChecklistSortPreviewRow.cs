/*
 * Plain row of a number, a name and a checked flag, with no change notifications.
 */
namespace CyreDor.Application.ViewModels
{
    public class ChecklistSortPreviewRow
    {
        public int Number { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsChecked { get; set; }
    }
}
