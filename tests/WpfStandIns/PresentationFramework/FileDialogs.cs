// Test-only stand-in for WPF's file and folder dialogs: a dialog is never shown; ShowDialog answers
// as the test sets and, when it answers true, takes the name the test set.
namespace Microsoft.Win32;

public abstract class CommonDialog
{
    /// <summary>The answer every dialog gives.</summary>
    public static bool? Answer { get; set; }

    /// <summary>The file (or folder) name a dialog takes when it answers true.</summary>
    public static string ChosenFileName { get; set; } = string.Empty;

    public virtual bool? ShowDialog()
    {
        if (Answer == true)
        {
            Take(ChosenFileName);
        }

        return Answer;
    }

    private protected abstract void Take(string name);
}

public abstract class CommonItemDialog : CommonDialog
{
    public string Title { get; set; } = string.Empty;
}

public abstract class FileDialog : CommonItemDialog
{
    public string FileName { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public string DefaultExt { get; set; } = string.Empty;
    public bool AddExtension { get; set; }
    public bool CheckFileExists { get; set; }

    private protected override void Take(string name) => FileName = name;
}

public sealed class OpenFileDialog : FileDialog
{
    public bool Multiselect { get; set; }
}

public sealed class SaveFileDialog : FileDialog
{
    public bool OverwritePrompt { get; set; }
}

public sealed class OpenFolderDialog : CommonItemDialog
{
    public string FolderName { get; private set; } = string.Empty;
    public bool Multiselect { get; set; }

    private protected override void Take(string name) => FolderName = name;
}
