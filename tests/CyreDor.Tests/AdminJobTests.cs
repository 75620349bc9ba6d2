/*
 * Each test builds a fresh admin shell, opens one screen through a shell command and drives its
 * view model, while the xUnit collection shares one StubServerFixture with the other classes in it
 * and keeps them from running in parallel. The stub refuses every request but records it under its
 * action name, and stub.Sent(action) returns those recorded requests. So the checks are threefold:
 * requests still go out, local changes stay, and the refusal reaches a status text or a message
 * caught by AssertShown.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// The admin screens, opened from the shell of the built-in admin and run against the stand-in
/// licence server, which refuses every request: each test checks what the screen sends and shows.
/// </summary>
[Collection("Stub server")]
public sealed class AdminJobTests(StubServerFixture stub) : ShellTestBase
{
    /// <summary>
    /// The stub is configured before the shell is built, so the screens opened from this shell
    /// address stub.BaseUrl, as the Premium Accounts test checks.
    /// </summary>
    private ShellViewModel BuildAdminShell()
    {
        // Fails the test at once if the built-in admin's password no longer verifies, before any
        // screen is opened.
        Assert.True(LoginSecurityService.VerifyPassword(LoginSecurityService.Username, "cyredor"));
        stub.Configure();
        return BuildShell();
    }

    [Fact]
    public async Task User_Management_adds_named_teachers_locally_with_the_Teacher_role_and_registers_their_licences_online()
    {
        var shell = BuildAdminShell();
        shell.ShowUserManagementCommand.Execute(null);
        var users = Assert.IsType<UserManagementViewModel>(shell.CurrentView);

        // An empty first name is refused. The selection stays on the built-in admin, so a refused
        // create leaves the list untouched.
        Assert.False(await users.CreateLoginUserAsync("", "Cruz", "", "ben@example.com", "bencruz", "secret1", "Teacher"));
        Assert.Equal("admin", users.SelectedUser?.Username);
        (users.FormFirstName, users.FormLastName, users.FormEmailAddress, users.FormUsername, users.FormTemporaryPassword) = ("Ben", "Cruz", "ben@example.com", "bencruz", "secret1");
        // Ben goes in through the form fields and the command, Cara through the method, so both
        // paths are covered.
        await users.AddUserCommand.ExecuteAsync(null);
        // Returns true although the server refuses, because the account is kept locally.
        Assert.True(await users.CreateLoginUserAsync("Cara", "Lim", "", "cara@example.com", "caralim", "secret1", "Teacher"));

        Assert.Contains(users.UserAccounts, user => user.Username == "bencruz" && user.Role == "Teacher");
        Assert.Contains(users.UserAccounts, user => user.Username == "caralim");
        // Only Ben and Cara reach the server, in that order, so the refused call at the top sent
        // nothing.
        Assert.Equal(["Ben", "Cara"], stub.Sent("create").Select(request => (string?)request["first_name"]));
        AssertShown("User was added locally, but CyreDor could not auto-sync");

        users.SelectedUser = users.UserAccounts.Single(user => user.Username == "bencruz");
        users.EditSelectedUserCommand.Execute(null);
        users.FormUsername = "Ben.JCruz";
        // This first save stores "Ben.JCruz" as "benjcruz", lower-cased with the dot dropped, as
        // the check below shows.
        await users.SaveEditedUserCommand.ExecuteAsync(null);
        users.FormMiddleInitial = "J";
        await users.SaveEditedUserCommand.ExecuteAsync(null);
        Assert.Contains(users.UserAccounts, user => user.Username == "benjcruz" && user.MiddleInitial == "J");
        // The last profile update names the account "benjcruz", so the second save finds it under
        // the name the first save stored.
        Assert.Equal("benjcruz", (string?)stub.Sent("update_user_account_profile").Last()["existing_username"]);
    }

    [Fact]
    public async Task Messages_load_the_conversations_and_send_a_titled_notification()
    {
        var shell = BuildAdminShell();

        await shell.ShowMessagesCommand.ExecuteAsync(null);
        var messages = Assert.IsType<AdminMessagesViewModel>(shell.CurrentView);
        Assert.Contains("stand-in licence server", messages.StatusText);
        // With title and text empty, only the prompt is shown; the Single below proves this call
        // sent nothing.
        await messages.SendNotificationCommand.ExecuteAsync(null);
        AssertShown("Enter a title and a message for the notification.");
        (messages.NotificationTitle, messages.NotificationText) = ("Grades due", "Submit the Term 1 grades by Friday.");
        await messages.SendNotificationCommand.ExecuteAsync(null);

        var sent = stub.Sent("send_user_notification").Single();
        Assert.Equal(("Grades due", "Submit the Term 1 grades by Friday."), ((string?)sent["title"], (string?)sent["body"]));
        // After the refusal no contacts are listed, and the title is not cleared.
        Assert.Empty(messages.Contacts);
        Assert.Equal("Grades due", messages.NotificationTitle);
    }

    [Fact]
    public async Task Licence_Dashboard_needs_both_names_and_sends_the_new_licence()
    {
        var shell = BuildAdminShell();
        shell.ShowLicenseDashboardCommand.Execute(null);
        var licences = Assert.IsType<LicenseDashboardViewModel>(shell.CurrentView);

        licences.NewFirstName = "Ben";
        // A first name alone is refused before any request is made.
        Assert.False(await licences.CreatePaidLicenseAsync());
        AssertShown("First name and last name are required");
        (licences.NewLastName, licences.NewEmail) = ("Cruz", "ben@example.com");
        // False again, now because the server refuses, yet the request with payment_status "paid"
        // is still sent.
        Assert.False(await licences.CreatePaidLicenseAsync());
        await licences.RefreshLicensesCommand.ExecuteAsync(null);

        var sent = stub.Sent("create").Single();
        Assert.Equal(("Ben", "Cruz", "ben@example.com", "paid"), ((string?)sent["first_name"], (string?)sent["last_name"], (string?)sent["email"], (string?)sent["payment_status"]));
        Assert.NotEmpty(stub.Sent("list_support_payments"));
        // The screen counts as configured even though the list stays empty.
        Assert.True(licences.IsConfigured);
        Assert.Empty(licences.Licenses);
    }

    [Fact]
    public async Task Referral_Credits_load_accounts_and_licences_and_report_the_refusal()
    {
        var shell = BuildAdminShell();
        shell.ShowReferralCreditsCommand.Execute(null);
        var credits = Assert.IsType<ReferralCreditsViewModel>(shell.CurrentView);

        // Both the account list and the licence list are requested although the first one is
        // refused; the total falls back to 0.
        await credits.RefreshReferralCreditsAsync();

        Assert.NotEmpty(stub.Sent("list_user_accounts"));
        Assert.NotEmpty(stub.Sent("list"));
        Assert.Equal(("Referral credits were not loaded.", 0), (credits.StatusMessage, credits.TotalCredits));
        // The shown error names the refused action.
        AssertShown("(action: list_user_accounts)");
    }

    [Fact]
    public async Task Premium_Accounts_load_the_licences_and_report_the_refusal()
    {
        var shell = BuildAdminShell();
        shell.ShowPremiumUsersCommand.Execute(null);
        var premium = Assert.IsType<PremiumUsersViewModel>(shell.CurrentView);

        await premium.RefreshPremiumUsersAsync();

        Assert.NotEmpty(stub.Sent("list"));
        Assert.Equal("Premium accounts were not loaded.", premium.StatusMessage);
        Assert.Empty(premium.PremiumUsers);
        Assert.StartsWith("Connected to " + stub.BaseUrl, premium.ConfigurationMessage);
    }

    [Fact]
    public async Task Reseller_Accounts_load_accounts_licences_and_payouts_and_need_a_row_to_copy_a_link()
    {
        var shell = BuildAdminShell();
        shell.ShowResellerAccountsCommand.Execute(null);
        var resellers = Assert.IsType<ResellerAccountsViewModel>(shell.CurrentView);

        // With no row selected there is no link to copy, so only the message appears.
        resellers.CopyReferralLinkCommand.Execute(null);
        AssertShown("No referral link is available for this reseller account.");
        await resellers.RefreshResellerAccountsAsync();

        Assert.NotEmpty(stub.Sent("list_user_accounts"));
        Assert.NotEmpty(stub.Sent("list_reseller_payouts"));
        Assert.Equal("Reseller accounts were not loaded.", resellers.StatusMessage);
    }
}
