/*
 * Exercises the account services against the app data folder of the shared "AppData" collection
 * fixture; xUnit never runs tests of one collection in parallel with each other. The first test is
 * one long sequence because each step reads state the earlier ones saved: the first-run user and
 * its hashes in login-security.json, the id in device-id.txt, and the per-user store files. The
 * other two tests cover the start-count support prompt and the referral view model's premium
 * check.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

[Collection("AppData")]
public sealed class AccountTests(AppDataFolder appData)
{
    [Fact]
    public void The_first_account_signs_in_by_password_or_PIN_only_on_its_own_device()
    {
        // A fresh folder has no acknowledgement, and marking it is read back at once.
        Assert.False(InstallerAccessNoticeService.HasAcknowledged());
        InstallerAccessNoticeService.MarkAcknowledged();
        Assert.True(InstallerAccessNoticeService.HasAcknowledged());

        // A confirmation that differs from the password is refused.
        Assert.False(LoginSecurityService.CreateFirstRunUser("Ana", "Reyes", "", "ana@example.com", "anareyes", "secret1", "secret2").IsSuccess);
        // The accepted user is stored with capitalised names and a lower-cased email, as the next
        // assert checks.
        var created = LoginSecurityService.CreateFirstRunUser("ana", "reyes", "b.", "Ana@Example.com", "anareyes", "secret1", "secret1");
        Assert.True(created.IsSuccess, created.Message);
        Assert.Equal(("Ana", "Reyes", "ana@example.com"), (LoginSecurityService.CurrentUser!.FirstName, LoginSecurityService.CurrentUser.LastName, LoginSecurityService.CurrentUser.EmailAddress));
        // Once a first-run user exists, a second first-run creation is refused with a message
        // pointing to sign-in.
        Assert.Contains("sign in instead", LoginSecurityService.CreateFirstRunUser("Ben", "Cruz", "", "ben@example.com", "bencruz", "secret1", "secret1").Message);

        Assert.False(LoginSecurityService.VerifyPassword("anareyes", "secret2"));
        // The username matches regardless of case.
        Assert.True(LoginSecurityService.VerifyPassword("ANAREYES", "secret1"));
        // "12ab" fails the 4-to-6-digit rule even though the confirmation matches.
        Assert.Equal("PIN must be 4 to 6 digits.", LoginSecurityService.SetPin("secret1", "12ab", "12ab").Message);
        Assert.True(LoginSecurityService.SetPin("secret1", "4321", "4321").IsSuccess);
        Assert.True(LoginSecurityService.VerifyPin("4321"));
        // The passwords and PINs users choose are kept only as hashes.
        var loginFile = Path.Combine(appData.CyreDorFolder, "login-security.json");
        Assert.DoesNotContain("\"secret1\"", File.ReadAllText(loginFile));
        Assert.DoesNotContain("\"4321\"", File.ReadAllText(loginFile));
        // Automatic login is enabled on this device and succeeds while the device id is unchanged.
        Assert.True(LoginSecurityService.SetAutomaticLogin(true).IsSuccess);
        Assert.True(LoginSecurityService.TryAutomaticLogin());

        // On another computer (another device id) the account, its PIN and its automatic login are refused.
        var deviceFile = Path.Combine(appData.CyreDorFolder, "device-id.txt");
        // The saved id is kept so it can be written back after the refused attempts.
        var device = File.ReadAllText(deviceFile);
        File.WriteAllText(deviceFile, Guid.NewGuid().ToString("N"));
        Assert.False(LoginSecurityService.VerifyPassword("anareyes", "secret1"));
        Assert.False(LoginSecurityService.VerifyPin("4321"));
        Assert.False(LoginSecurityService.TryAutomaticLogin());
        Assert.Equal("This account is already linked to another device.", LoginSecurityService.LastLoginFailureMessage);
        File.WriteAllText(deviceFile, device);
        // With the original id back, automatic login still fails, while password sign-in works
        // again.
        Assert.False(LoginSecurityService.TryAutomaticLogin());
        Assert.True(LoginSecurityService.VerifyPassword("anareyes", "secret1"));

        Assert.Equal("Current password is incorrect.", LoginSecurityService.ChangePassword("secret2", "newpass", "newpass").Message);
        Assert.True(LoginSecurityService.ChangePassword("secret1", "newpass", "newpass").IsSuccess);
        Assert.False(LoginSecurityService.VerifyPassword("anareyes", "secret1"));
        Assert.DoesNotContain("\"newpass\"", File.ReadAllText(loginFile));

        // The username is trimmed before it is saved with the PIN-mode flag.
        LoginSecurityService.SaveRememberedLogin(" anareyes ", usePinMode: true);
        Assert.Equal(new LoginRememberPreference(true, "anareyes", true, false), LoginSecurityService.LoadRememberedLogin());
        // An empty username leaves nothing remembered, so the load returns Empty.
        LoginSecurityService.SaveRememberedLogin("", usePinMode: false);
        Assert.Equal(LoginRememberPreference.Empty, LoginSecurityService.LoadRememberedLogin());

        // Stores are kept per signed-in user: the teacher's program is not the admin's.
        TeacherProgramStoreService.SaveForCurrentUser(new TeacherProgramStore { MorningStartTime = "7:30 AM" });

        // The other tests of this folder write the shared "admin" files: sign in as the built-in admin again.
        Assert.True(LoginSecurityService.VerifyPassword(LoginSecurityService.Username, "cyredor"));
        // Signed in as admin, the teacher's morning start time is not loaded, yet the teacher's
        // own file, named with the username, stays on disk.
        Assert.NotEqual("7:30 AM", TeacherProgramStoreService.LoadForCurrentUser().MorningStartTime);
        Assert.True(File.Exists(Path.Combine(appData.CyreDorFolder, "teacher-program-anareyes.json")));
    }

    [Fact]
    public void The_support_prompt_waits_out_its_starts_and_stops_once_support_is_sent()
    {
        Directory.CreateDirectory(appData.CyreDorFolder);
        // Seeds two starts left before the prompt: the first registered start keeps it hidden, the
        // second makes it eligible.
        File.WriteAllText(Path.Combine(appData.CyreDorFolder, "developer-tip-state.json"), """{ "StartsRemainingBeforePrompt": 2 }""");

        DeveloperTipPromptService.RegisterFreshStart();
        Assert.False(DeveloperTipPromptService.ShouldShowWhenEligible());
        DeveloperTipPromptService.RegisterFreshStart();
        Assert.True(DeveloperTipPromptService.ShouldShowWhenEligible());

        // Sending support hides the prompt and leaves an acknowledgement to sync until it is
        // marked synced.
        DeveloperTipPromptService.DelayAfterSupportSent();
        Assert.False(DeveloperTipPromptService.ShouldShowWhenEligible());
        Assert.True(DeveloperTipPromptService.ShouldSyncSupportAcknowledgement());
        DeveloperTipPromptService.MarkSupportAcknowledgementSynced();
        Assert.False(DeveloperTipPromptService.ShouldSyncSupportAcknowledgement());
    }

    [Fact]
    public async Task Premium_is_not_unlocked_without_300_referral_credits()
    {
        // A new referral view model has no credits, so the unlock attempt reports the 300-credit
        // threshold and a current count of 0.
        var referral = new ReferralSystemViewModel();

        var (unlocked, message) = await referral.TryUnlockPremiumAccountAsync();

        Assert.False(unlocked);
        Assert.Equal("You need 300 credits to unlock Premium Account. Current credits: 0.", message);
        Assert.False(referral.IsPremiumAccountUnlocked);
        Assert.Equal("https://referrals.example/?ref=" + referral.ReferralCode, referral.ReferralLink);
        // The referral code is eight uppercase hex digits and is appended to the referral link.
        Assert.Matches("^[0-9A-F]{8}$", referral.ReferralCode);
    }
}
