/*
 * Drives teacher workflows through the shell's view models and commands, then reads the requests
 * the stub server received to check each payload. Tests that need automatic sync count the
 * DispatcherTimer instances first, tick only the timers created since then, and poll the stub
 * until the request arrives.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// The teacher's jobs that reach the stand-in server: mobile accounts, Sync to Cloud, the header's
/// messages and notifications, and Contact.
/// </summary>
[Collection("Stub server")]
public sealed class OnlineJobTests(StubServerFixture stub) : ShellTestBase
{
    /// <summary>
    /// Signs the teacher in, points the app at the stub and writes complete input data, then builds
    /// the shell around the given learners.
    /// </summary>
    private ShellViewModel BuildConfiguredShell(params CyreDor.Core.Models.Student[] learners)
    {
        SignInTeacher();
        stub.Configure();
        WriteCompleteInputData();
        return BuildShell(learners);
    }

    [Fact]
    public async Task Mobile_Accounts_are_created_for_each_learner_synced_and_copied_once_ready()
    {
        var shell = BuildConfiguredShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var mobile = ShownBehindPremiumOffer<AdvisoryMobileAccountsViewModel>(shell, shell.ShowAdvisoryMobileAccountsCommand);

        // Copying before any accounts exist only shows a prompt.
        mobile.CopyLoginDetailsCommand.Execute(null);
        AssertShown("click Create Accounts first");
        await mobile.CreateAccountsCommand.ExecuteAsync(null);

        AssertShown("synced to the student mobile app");
        // Reads the accounts array from the last mobile-login payload the stub received and checks
        // it lists the same usernames as the view.
        var accounts = (JsonArray)stub.Sent("student_mobile_login_accounts").Last()["accounts"]!;
        Assert.Equal(mobile.Accounts.Select(account => account.Username), accounts.Select(account => (string?)account!["username"]));
        Assert.Equal("2 of 2 mobile accounts ready", mobile.SummaryText);
        mobile.CopyLoginDetailsCommand.Execute(null);
        // Each copied row has the username, password and PIN separated by tabs.
        Assert.Contains($"\t{mobile.Accounts[1].Username}\t{mobile.Accounts[1].Password}\t{mobile.Accounts[1].Pin}", Clipboard.Text);
    }

    [Fact]
    public async Task Parent_accounts_made_before_sync_was_set_up_reach_the_server_at_the_next_automatic_sync_after_the_learner_accounts()
    {
        // Counting the timers first lets the test tick only the ones this shell creates.
        var timersBefore = DispatcherTimer.All.Count;
        // This shell is built without stub.Configure, so the parent accounts made here cannot be
        // synced yet.
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        var mobile = ShownBehindPremiumOffer<AdvisoryMobileAccountsViewModel>(shell, shell.ShowAdvisoryMobileAccountsCommand);
        await mobile.CreateParentAccountsCommand.ExecuteAsync(null);
        AssertShown("not synced online yet");

        // Sync is configured only now, so the parent accounts must wait for the next automatic
        // sync.
        stub.Configure();
        await mobile.CreateAccountsCommand.ExecuteAsync(null);
        // Raising the tick on the new timers starts the automatic sync without waiting for the
        // real interval.
        DispatcherTimer.All.Skip(timersBefore).ToList().ForEach(timer => timer.RaiseTick());
        // Sync runs asynchronously, so poll up to 100 times at 50 ms intervals (about five
        // seconds) until the parent payload arrives.
        for (var waits = 0; stub.Sent("parent_mobile_login_accounts").Count == 0 && waits < 100; waits++)
        {
            await Task.Delay(50);
        }

        // The parent accounts must be sent exactly once.
        var accounts = (JsonArray)Assert.Single(stub.Sent("parent_mobile_login_accounts"))["accounts"]!;
        Assert.Equal(mobile.ParentAccounts.Select(account => account.Username), accounts.Select(account => (string?)account!["username"]));
    }

    [Fact]
    public async Task Sync_to_Cloud_in_Settings_pushes_the_class_and_the_phone_snapshot_names_its_version()
    {
        var shell = BuildConfiguredShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(shell.CurrentView);

        await settings.SyncToCloudAsync();

        // Sync to Cloud reports each part on its own, so the official list can succeed while
        // mobile accounts fail because none were created.
        AssertShown("Done: Official List - Synced 2 item(s).");
        AssertShown("Issue: Student Mobile Accounts - Every learner must have a username");
        var officialList = stub.Sent("official_advisory_class").Last();
        // Students arrive sorted by last name, in capitals.
        Assert.Equal(["CRUZ", "REYES"], ((JsonArray)officialList["students"]!).Select(student => (string?)student!["lastName"]));
        Assert.NotEmpty(stub.Sent("cyredor_events"));
        Assert.NotEmpty(stub.Sent("class_record_classes"));
        // Serialised as the Bluetooth transfer serialises it, with the web defaults.
        var snapshot = JsonNode.Parse(JsonSerializer.Serialize(settings.BluetoothSnapshotProvider!(), new JsonSerializerOptions(JsonSerializerDefaults.Web)))!;
        Assert.Equal((1, "anareyes"), ((int?)snapshot["version"], (string?)snapshot["username"]));
    }

    [Fact]
    public async Task A_component_percentage_changed_after_Sync_to_Cloud_reaches_the_server_at_the_next_automatic_sync()
    {
        var timersBefore = DispatcherTimer.All.Count;
        var shell = BuildConfiguredShell(Learner("Reyes, Ana", isFemale: true));
        shell.ShowSettingsCommand.Execute(null);
        // The first Sync to Cloud sends one class record payload, so the change below must produce
        // a second.
        await Assert.IsType<SettingsViewModel>(shell.CurrentView).SyncToCloudAsync();
        shell.ShowClassRecordCommand.Execute(null);
        var record = Assert.IsType<MainViewModel>(shell.CurrentView);

        record.OpenEditComponentPopupCommand.Execute(null);
        (record.EditClassRecordComponent1Percentage, record.EditClassRecordComponent2Percentage) = ("40", "40");
        record.SaveClassRecordComponentsAndCloseCommand.Execute(null);
        DispatcherTimer.All.Skip(timersBefore).ToList().ForEach(timer => timer.RaiseTick());
        // Waits up to about five seconds for the second class record payload.
        for (var waits = 0; stub.Sent("class_record_classes").Count < 2 && waits < 100; waits++)
        {
            await Task.Delay(50);
        }

        var components = (JsonArray)stub.Sent("class_record_classes").Last()["classes"]![0]!["components"]!;
        // The third component is sent as "20", so the three weights add up to 100.
        Assert.Equal(["40", "40", "20"], components.Select(component => (string?)component!["percentage"]));
    }

    [Fact]
    public async Task Header_messages_and_notifications_ask_the_server_for_the_teachers_own_and_open_one_flyout_at_a_time()
    {
        var shell = BuildConfiguredShell();

        // Opening the messages flyout first, then notifications, shows that opening one closes the
        // other.
        await shell.ToggleUserMessagesCommand.ExecuteAsync(null);
        Assert.True(shell.IsUserMessagesFlyoutOpen);
        await shell.ToggleUserNotificationsCommand.ExecuteAsync(null);

        Assert.Equal((false, true), (shell.IsUserMessagesFlyoutOpen, shell.IsUserNotificationsFlyoutOpen));
        Assert.Equal((0, 0, false), (shell.UserMessageCount, shell.UserNotificationCount, shell.HasUserMessages));
        // Messages are requested by username, while notifications (next line) are requested by
        // email.
        Assert.Equal("anareyes", (string?)stub.Sent("list_user_messages").Last()["username"]);
        Assert.Equal("ana@example.com", (string?)stub.Sent("list_user_notifications").Last()["email"]);
        shell.CloseUserFlyoutsCommand.Execute(null);
        Assert.False(shell.IsUserNotificationsFlyoutOpen);
    }

    [Fact]
    public async Task Contact_needs_a_message_sends_it_to_the_admin_and_lists_the_outbox()
    {
        var shell = BuildConfiguredShell();
        // Two messages are seeded into the outbox before the Contact view opens.
        ContactMailboxStoreService.AddOutboxMessageForCurrentUser(new ContactOutboxMessageStore { Id = "m1", Title = "Grades", Body = "First" });
        ContactMailboxStoreService.AddOutboxMessageForCurrentUser(new ContactOutboxMessageStore { Id = "m2", Title = "Login", Body = "Second" });
        shell.ShowContactCommand.Execute(null);
        var contact = Assert.IsType<ContactViewModel>(shell.CurrentView);

        // Sending with an empty body only shows a prompt, and nothing is sent.
        await contact.SendMessageCommand.ExecuteAsync(null);
        AssertShown("Type a message or insert a photo first.");
        contact.MessageBody = "  The class record will not open.  ";
        await contact.SendMessageCommand.ExecuteAsync(null);

        var sent = stub.Sent("send_contact_message").Single();
        // The body is trimmed before it is sent, and the signed-in username goes with it.
        Assert.Equal(("The class record will not open.", "anareyes"), ((string?)sent["body"], (string?)sent["username"]));
        // The message shown after sending names the server action.
        AssertShown("(action: send_contact_message)");
        contact.ShowOutboxCommand.Execute(null);
        // The outbox lists two messages after the send.
        Assert.Equal(2, contact.MailboxMessages.Count);
    }
}
