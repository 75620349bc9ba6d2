/*
 * Gives a task tracker page its title, its class choices and its preferred class name, taking both
 * lookups from the tools view model passed to the constructor.
 */
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed class TaskTrackerViewModel
{
    private readonly ToolsViewModel toolsViewModel;

    public TaskTrackerViewModel(ToolsViewModel toolsViewModel)
    {
        this.toolsViewModel = toolsViewModel;
    }

    public string PageTitle => "Task Tracker";

    /// <summary>
    /// Null until a caller assigns it, and nothing in this class invokes it.
    /// </summary>
    public Func<OfficialListWordExportContext>? WordExportContextProvider { get; set; }

    public IReadOnlyList<RandomPickerClassOption> GetClassOptions() => toolsViewModel.GetRandomPickerClassOptions();

    public string? GetPreferredClassName() => toolsViewModel.GetTeacherProgramDefaultClassName();
}
