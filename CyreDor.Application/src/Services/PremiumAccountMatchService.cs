/*
 * Decides whether an online account belongs to a premium license holder by turning both sides into
 * the same normalized identity keys and checking for any overlap. Licenses are collapsed into a
 * case-insensitive key set once. Each account is then tested against that set, matching on either
 * email or name.
 */
using System.Linq;

namespace CyreDor.Application.Services;

public static class PremiumAccountMatchService
{
    public static HashSet<string> BuildPremiumIdentityKeys(IEnumerable<ActivationLicenseRow> licenses)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ActivationLicenseRow license in licenses)
        {
            AddIdentityKeys(keys, license.Email, license.FirstName, license.LastName, license.MiddleInitial);
        }

        return keys;
    }

    public static bool IsPremiumAccount(OnlineUserAccountRow account, IReadOnlySet<string> premiumKeys)
    {
        foreach (string key in GetIdentityKeys(account.Email, account.FirstName, account.LastName, account.MiddleInitial))
        {
            if (premiumKeys.Contains(key))
            {
                return true;
            }
        }

        return false;
    }

    private static void AddIdentityKeys(HashSet<string> keys, string email, string firstName, string lastName, string middleInitial)
    {
        foreach (string key in GetIdentityKeys(email, firstName, lastName, middleInitial))
        {
            keys.Add(key);
        }
    }

    private static IEnumerable<string> GetIdentityKeys(string email, string firstName, string lastName, string middleInitial)
    {
        string normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(normalizedEmail))
        {
            yield return "email:" + normalizedEmail;
        }

        string first = NormalizeIdentityPart(firstName);
        string last = NormalizeIdentityPart(lastName);
        string middle = NormalizeIdentityPart(middleInitial);
        if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(last))
        {
            // Example: first "A. B", middle "E.", last "C-D" yields "name:ab|e|cd" and
            // "name:ab|cd". The second key lets a record with a middle initial match one without
            // it. A record lacking a first or last name yields no name keys.
            yield return $"name:{first}|{middle}|{last}";
            yield return "name:" + first + "|" + last;
        }
    }

    private static string NormalizeIdentityPart(string value) => new((value ?? string.Empty)
        .Trim()
        .ToLowerInvariant()
        .Where(char.IsLetterOrDigit)
        .ToArray());
}
