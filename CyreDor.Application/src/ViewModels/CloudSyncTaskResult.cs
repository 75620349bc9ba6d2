using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// The outcome of one upload of Settings' "Sync to Cloud", named for the message that lists them.
/// </summary>
public sealed record CloudSyncTaskResult(string Name, bool IsSuccess, string Message, int SyncedCount)
{
    /// <summary>
    /// A missing result counts as a failed task.
    /// </summary>
    public static CloudSyncTaskResult FromExternal(string name, ExternalSyncResult? result)
    {
        return result is null
            ? new CloudSyncTaskResult(name, false, "No result was returned.", 0)
            : new CloudSyncTaskResult(name, result.IsSuccess, result.Message ?? string.Empty, result.SyncedCount);
    }
}
