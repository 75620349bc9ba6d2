using System.Text.Json;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

public sealed class ShellHeaderReadStateTests
{
    [Fact]
    public void Read_times_round_trip_through_the_header_file_per_user_without_regard_to_case()
    {
        var store = new ShellHeaderReadStateStore();
        var seenAt = new DateTime(2026, 6, 15, 8, 30, 0);
        store.Users["Teacher1"] = new ShellHeaderUserReadState
        {
            LastViewedMessagesAt = seenAt,
            LastViewedNotificationSignature = "Title::Body::2026-06-15T08:30:00.0000000"
        };

        // The same serializer options the Shell uses for header-read-state.json.
        var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
        var loaded = JsonSerializer.Deserialize<ShellHeaderReadStateStore>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        Assert.True(loaded.Users.TryGetValue("teacher1", out var state));
        Assert.Equal(seenAt, state!.LastViewedMessagesAt);
        Assert.Equal(DateTime.MinValue, state.LastViewedNotificationsAt);
        Assert.Equal("Title::Body::2026-06-15T08:30:00.0000000", state.LastViewedNotificationSignature);
    }
}
