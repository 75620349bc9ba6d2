/*
 * Two immutable records hold saved login choices, each with a shared Empty default whose flags are
 * all false and whose username is empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using CyreDor.Core.Models;

namespace CyreDor.Application.Services;

public sealed record LoginRememberPreference(bool RememberMe, string Username, bool UsePinMode, bool AutoLogin)
{
    /// <summary>
    /// One shared instance; records compare by value, so any all-off preference equals it.
    /// </summary>
    public static LoginRememberPreference Empty { get; } = new(false, string.Empty, false, false);
}

public sealed record AutomaticLoginPreference(bool Enabled, string Username)
{
    public static AutomaticLoginPreference Empty { get; } = new(false, string.Empty);
}
