/*
 * Plain settable classes that System.Text.Json fills from a help file holding FAQ and tutorial
 * arrays. Nullable members stay null when the JSON leaves them out. HelpTutorialItem.FromContent
 * later trims these values and fills in defaults.
 */
using System.Text.Json;

namespace CyreDor.Application.ViewModels;

public sealed class HelpContentFile
{
    public HelpFaqContent[]? Faqs { get; set; }

    public HelpTutorialContent[]? Tutorials { get; set; }
}

public sealed class HelpFaqContent
{
    public string Question { get; set; } = string.Empty;

    public string? Category { get; set; }

    public string? Answer { get; set; }

    public string? Tutorial { get; set; }
}

public sealed class HelpTutorialContent
{
    public string? Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Section { get; set; }

    public string? Summary { get; set; }

    public string? Location { get; set; }

    public string[]? Steps { get; set; }

    public string[]? Tips { get; set; }

    public string[]? Keywords { get; set; }

    public bool Premium { get; set; }
}
