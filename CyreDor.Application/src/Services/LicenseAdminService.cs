using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyreDor.Application.Services;

public static class LicenseAdminService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private const string ConfigFileName = "activation-config.json";

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor");

    private static string UserConfigFilePath => Path.Combine(SettingsDirectory, ConfigFileName);

    private static string AppConfigFilePath => Path.Combine(AppContext.BaseDirectory, ConfigFileName);

    public static LicenseAdminStatus GetStatus()
    {
        var config = LoadConfig();
        return new LicenseAdminStatus(
            !string.IsNullOrWhiteSpace(config.AdminEndpointUrl),
            HasUsableAdminApiKey(config.AdminApiKey),
            config.AdminEndpointUrl);
    }

    public static Task<LicenseAdminResponse> ListLicensesAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list" }, cancellationToken);

    public static Task<LicenseAdminResponse> ListPaymentSubmissionsAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list_payment_submissions" }, cancellationToken);

    public static Task<LicenseAdminResponse> ListSupportPaymentsAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list_support_payments" }, cancellationToken);

    public static Task<LicenseAdminResponse> ListUserAccountsAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list_user_accounts" }, cancellationToken);

    public static Task<LicenseAdminResponse> ListResellerPayoutRequestsAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list_reseller_payouts" }, cancellationToken);

    public static Task<LicenseAdminResponse> PayResellerPayoutWithPayMongoAsync(
        ResellerPayoutRequestRow payoutRequest,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "pay_reseller_payout_with_paymongo",
            Id = payoutRequest.Id,
            PayoutRequestId = payoutRequest.Id
        }, cancellationToken);

    public static Task<LicenseAdminResponse> RefreshResellerPayoutPayMongoStatusAsync(
        ResellerPayoutRequestRow payoutRequest,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "sync_reseller_payout_paymongo_status",
            Id = payoutRequest.Id,
            PayoutRequestId = payoutRequest.Id
        }, cancellationToken);

    public static Task<LicenseAdminResponse> ListUserMessagesAsync(
        string activationCode,
        string username,
        string email,
        string messageType,
        CancellationToken cancellationToken = default)
    {
        var action = string.Equals(messageType, "notification", StringComparison.OrdinalIgnoreCase)
            ? "list_user_notifications"
            : "list_user_messages";

        return SendAsync(new LicenseAdminRequest
        {
            Action = action,
            ActivationCode = NormalizeCode(activationCode),
            Username = username.Trim(),
            Email = email.Trim()
        }, cancellationToken, requireAdminKey: false);
    }

    public static Task<LicenseAdminResponse> ListAdminMessagesAsync(CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest { Action = "list_admin_messages" }, cancellationToken);

    public static Task<LicenseAdminResponse> SendContactMessageAsync(
        string activationCode,
        string username,
        string email,
        string sentBy,
        string title,
        string message,
        string attachmentName = "",
        string attachmentMimeType = "",
        string attachmentBase64 = "",
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "send_contact_message",
            ActivationCode = NormalizeCode(activationCode),
            Username = username.Trim(),
            Email = email.Trim(),
            SentBy = sentBy.Trim(),
            Title = title.Trim(),
            Body = message.Trim(),
            AttachmentName = attachmentName.Trim(),
            AttachmentMimeType = attachmentMimeType.Trim(),
            AttachmentBase64 = attachmentBase64.Trim()
        }, cancellationToken, requireAdminKey: false);

    public static Task<LicenseAdminResponse> SendUserMessageAsync(
        string username,
        string activationCode,
        string email,
        string title,
        string message,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "send_user_message",
            Username = username.Trim(),
            ActivationCode = NormalizeCode(activationCode),
            Email = email.Trim(),
            Title = title.Trim(),
            Body = message.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> SendUserNotificationAsync(
        string title,
        string message,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "send_user_notification",
            Title = title.Trim(),
            Body = message.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> ClearUserMessagesAsync(
        string username,
        string activationCode,
        string email,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "clear_user_messages",
            Username = username.Trim(),
            ActivationCode = NormalizeCode(activationCode),
            Email = email.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> CreateLicenseAsync(
        string activationCode,
        string firstName,
        string lastName,
        string middleInitial,
        string paymentStatus,
        string email,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "create",
            ActivationCode = NormalizeCode(activationCode),
            FirstName = firstName.Trim(),
            LastName = lastName.Trim(),
            MiddleInitial = middleInitial.Trim(),
            PaymentStatus = string.IsNullOrWhiteSpace(paymentStatus) ? "paid" : paymentStatus.Trim(),
            Email = email.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> CreateLicenseFromSubmissionAsync(
        PaymentSubmissionRow submission,
        string activationCode = "",
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "create_from_submission",
            SubmissionId = submission.Id,
            ActivationCode = NormalizeCode(activationCode)
        }, cancellationToken);

    public static Task<LicenseAdminResponse> SetPaymentSubmissionStatusAsync(
        PaymentSubmissionRow submission,
        string status,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "set_payment_submission_status",
            SubmissionId = submission.Id,
            Status = status
        }, cancellationToken);

    public static Task<LicenseAdminResponse> SetLicenseActiveAsync(
        ActivationLicenseRow license,
        bool isActive,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "set_active",
            Id = license.Id,
            ActivationCode = license.ActivationCode,
            IsActive = isActive
        }, cancellationToken);

    public static Task<LicenseAdminResponse> ResetLicenseDeviceAsync(
        ActivationLicenseRow license,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "reset",
            Id = license.Id,
            ActivationCode = license.ActivationCode
        }, cancellationToken);

    public static Task<LicenseAdminResponse> ResendLicenseAsync(
        ActivationLicenseRow license,
        bool sendEmail,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "resend",
            Id = license.Id,
            ActivationCode = license.ActivationCode,
            SendEmail = sendEmail
        }, cancellationToken);

    public static Task<LicenseAdminResponse> SendLicenseEmailByActivationCodeAsync(
        string activationCode,
        string email,
        string subject,
        string message,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "resend",
            ActivationCode = NormalizeCode(activationCode),
            Email = email.Trim(),
            Subject = subject.Trim(),
            Message = message.Trim(),
            SendEmail = true
        }, cancellationToken);

    public static Task<LicenseAdminResponse> UpdateLicenseContactAsync(
        ActivationLicenseRow license,
        string email,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "update_contact",
            Id = license.Id,
            ActivationCode = license.ActivationCode,
            Email = email.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> AdjustReferralCreditsAsync(
        ActivationLicenseRow license,
        int delta,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "adjust_referral_credits",
            Id = license.Id,
            ActivationCode = license.ActivationCode,
            ReferralCreditDelta = delta
        }, cancellationToken);

    public static Task<LicenseAdminResponse> CreateOnlineAccountAsync(
        string firstName,
        string lastName,
        string middleInitial,
        string email,
        string username,
        string password,
        string deviceId,
        string referredByCode,
        bool termsAccepted,
        bool privacyPolicyAccepted,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "create_account",
            FirstName = firstName.Trim(),
            LastName = lastName.Trim(),
            MiddleInitial = middleInitial.Trim(),
            Email = email.Trim().ToLowerInvariant(),
            Username = username.Trim().ToLowerInvariant(),
            Password = password,
            DeviceId = deviceId.Trim(),
            ReferralCode = NormalizeCode(referredByCode),
            ReferredByCode = NormalizeCode(referredByCode),
            TermsAccepted = termsAccepted,
            PrivacyPolicyAccepted = privacyPolicyAccepted,
            RegistrationSource = "Create Account"
        }, cancellationToken, requireAdminKey: false);

    public static Task<LicenseAdminResponse> SignInOnlineAccountAsync(
        string usernameOrEmail,
        string password,
        string deviceId,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "sign_in_account",
            Username = usernameOrEmail.Trim().ToLowerInvariant(),
            Email = usernameOrEmail.Trim().ToLowerInvariant(),
            Password = password,
            DeviceId = deviceId.Trim(),
            RegistrationSource = "Online Sign In"
        }, cancellationToken, requireAdminKey: false);

    public static Task<LicenseAdminResponse> ResetUserAccountPasswordAsync(
        string username,
        string email,
        string temporaryPassword,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "reset_user_account_password",
            Username = username.Trim().ToLowerInvariant(),
            Email = email.Trim().ToLowerInvariant(),
            Password = temporaryPassword
        }, cancellationToken);

    public static Task<LicenseAdminResponse> ChangeUserAccountPasswordAsync(
        string username,
        string email,
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "change_user_account_password",
            Username = username.Trim().ToLowerInvariant(),
            Email = email.Trim().ToLowerInvariant(),
            CurrentPassword = currentPassword,
            Password = newPassword
        }, cancellationToken, requireAdminKey: false);

    public static Task<LicenseAdminResponse> UpdateUserAccountProfileAsync(
        string existingUsername,
        string existingEmail,
        string firstName,
        string lastName,
        string middleInitial,
        string username,
        string email,
        string role,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "update_user_account_profile",
            ExistingUsername = existingUsername.Trim().ToLowerInvariant(),
            ExistingEmail = existingEmail.Trim().ToLowerInvariant(),
            FirstName = firstName.Trim(),
            LastName = lastName.Trim(),
            MiddleInitial = middleInitial.Trim(),
            Username = username.Trim().ToLowerInvariant(),
            Email = email.Trim().ToLowerInvariant(),
            Role = role.Trim()
        }, cancellationToken);

    public static Task<LicenseAdminResponse> AdjustUserAccountReferralCreditsAsync(
        ActivationLicenseRow row,
        int delta,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "adjust_user_account_referral_credits",
            Id = row.Id,
            ReferralCreditDelta = delta
        }, cancellationToken);

    public static Task<LicenseAdminResponse> DeleteUserAccountAsync(
        string username,
        string email,
        CancellationToken cancellationToken = default)
        => SendAsync(new LicenseAdminRequest
        {
            Action = "delete_user_account",
            Username = (username ?? string.Empty).Trim().ToLowerInvariant(),
            Email = (email ?? string.Empty).Trim().ToLowerInvariant()
        }, cancellationToken);


    private static async Task<LicenseAdminResponse> SendAsync(
        LicenseAdminRequest requestBody,
        CancellationToken cancellationToken,
        bool requireAdminKey = true)
    {
        var config = LoadConfig();
        if (string.IsNullOrWhiteSpace(config.AdminEndpointUrl))
        {
            return LicenseAdminResponse.Fail("Online CyreDor services are not configured. Add AdminEndpointUrl to activation-config.json.");
        }

        if (requireAdminKey && !HasUsableAdminApiKey(config.AdminApiKey))
        {
            return LicenseAdminResponse.Fail("Support Dashboard is not fully configured on this computer. Add the real AdminApiKey in %AppData%\\CyreDor\\activation-config.json, then click Refresh.");
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, config.AdminEndpointUrl);
            request.Content = new StringContent(
                JsonSerializer.Serialize(requestBody, JsonOptions),
                Encoding.UTF8,
                "application/json");

            if (requireAdminKey)
            {
                request.Headers.TryAddWithoutValidation("x-cyredor-admin-key", config.AdminApiKey);
            }

            if (!string.IsNullOrWhiteSpace(config.SupabaseAnonKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.SupabaseAnonKey);
                request.Headers.TryAddWithoutValidation("apikey", config.SupabaseAnonKey);
            }

            using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var result = string.IsNullOrWhiteSpace(raw)
                ? new LicenseAdminResponse()
                : JsonSerializer.Deserialize<LicenseAdminResponse>(raw, JsonOptions) ?? new LicenseAdminResponse();

            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = "The license admin server rejected this request.";
            }

            if (!result.IsSuccess)
            {
                result.Message = ToFriendlyMessage(result.Message);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            return LicenseAdminResponse.Fail("License request timed out. Check your internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            return LicenseAdminResponse.Fail("Cannot reach the license admin server. Check your internet connection and try again.");
        }
        catch (JsonException)
        {
            return LicenseAdminResponse.Fail("The license admin server returned an unreadable response.");
        }
        catch
        {
            return LicenseAdminResponse.Fail("License dashboard request failed unexpectedly.");
        }
    }

    private static LicenseAdminConfig LoadConfig()
    {
        var endpoint = Environment.GetEnvironmentVariable("CYREDOR_ADMIN_LICENSE_ENDPOINT");
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            var environmentConfig = new LicenseAdminConfig
            {
                AdminEndpointUrl = endpoint,
                AdminApiKey = Environment.GetEnvironmentVariable("CYREDOR_ADMIN_LICENSE_KEY") ?? string.Empty,
                SupabaseAnonKey = Environment.GetEnvironmentVariable("CYREDOR_SUPABASE_ANON_KEY") ?? string.Empty
            };
            NormalizeAdminEndpoint(environmentConfig);
            return environmentConfig;
        }

        var appConfig = LoadConfigFromFile(AppConfigFilePath) ?? new LicenseAdminConfig();
        var userConfig = LoadConfigFromFile(UserConfigFilePath);

        // Base config is the setup file copied beside the app.
        // AppData config is only an optional user/admin device override.
        var merged = userConfig is null ? appConfig : MergeConfig(appConfig, userConfig);

        NormalizeAdminEndpoint(merged);
        return merged;
    }

    private static LicenseAdminConfig MergeConfig(LicenseAdminConfig fallback, LicenseAdminConfig preferred)
        => new()
        {
            EndpointUrl = FirstNonWhiteSpace(preferred.EndpointUrl, fallback.EndpointUrl),
            SupabaseAnonKey = FirstNonWhiteSpace(preferred.SupabaseAnonKey, fallback.SupabaseAnonKey),
            AdminEndpointUrl = FirstNonWhiteSpace(preferred.AdminEndpointUrl, fallback.AdminEndpointUrl),
            AdminApiKey = FirstNonWhiteSpace(preferred.AdminApiKey, fallback.AdminApiKey)
        };

    private static void NormalizeAdminEndpoint(LicenseAdminConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.AdminEndpointUrl) &&
            config.AdminEndpointUrl.Contains("/cyredor-activate", StringComparison.OrdinalIgnoreCase))
        {
            config.AdminEndpointUrl = config.AdminEndpointUrl.Replace(
                "/cyredor-activate",
                "/cyredor-admin-licenses",
                StringComparison.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(config.AdminEndpointUrl) &&
            !string.IsNullOrWhiteSpace(config.EndpointUrl) &&
            config.EndpointUrl.Contains("/cyredor-activate", StringComparison.OrdinalIgnoreCase))
        {
            config.AdminEndpointUrl = config.EndpointUrl.Replace(
                "/cyredor-activate",
                "/cyredor-admin-licenses",
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string FirstNonWhiteSpace(string preferred, string fallback)
        => string.IsNullOrWhiteSpace(preferred) ? (fallback ?? string.Empty).Trim() : preferred.Trim();

    private static LicenseAdminConfig? LoadConfigFromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<LicenseAdminConfig>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeCode(string value)
        => (value ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant();

    private static bool HasUsableAdminApiKey(string value)
        => !string.IsNullOrWhiteSpace(value) && !IsPlaceholder(value) && !LooksLikeJwt(value);

    private static bool IsPlaceholder(string value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Equals("YOUR_PRIVATE_CYREDOR_ADMIN_KEY", StringComparison.OrdinalIgnoreCase)
               || text.Contains("YOUR_PRIVATE", StringComparison.OrdinalIgnoreCase)
               || text.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeJwt(string value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.StartsWith("eyJ", StringComparison.Ordinal) && text.Count(character => character == '.') == 2;
    }

    private static string ToFriendlyMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Support Dashboard could not complete the request. Please check the online connection and try again.";
        }

        if (message.Contains("Admin license key is invalid", StringComparison.OrdinalIgnoreCase)
            || message.Contains("admin key is invalid", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid admin", StringComparison.OrdinalIgnoreCase))
        {
            return "Support Dashboard is connected, but the admin access key does not match the online server. Please update the real AdminApiKey in %AppData%\\CyreDor\\activation-config.json, then click Refresh.";
        }

        return message;
    }

    private sealed class LicenseAdminConfig
    {
        public string EndpointUrl { get; set; } = string.Empty;
        public string SupabaseAnonKey { get; set; } = string.Empty;

        // Preferred online service endpoint for admin-dashboard operations.
        public string AdminEndpointUrl { get; set; } = string.Empty;

        // Optional private admin secret sent with admin-only requests.
        public string AdminApiKey { get; set; } = string.Empty;
    }

    private sealed class LicenseAdminRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("activation_code")]
        public string ActivationCode { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("submission_id")]
        public string SubmissionId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("payout_request_id")]
        public string PayoutRequestId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("device")]
        public string Device { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("existing_username")]
        public string ExistingUsername { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("first_name")]
        public string FirstName { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("last_name")]
        public string LastName { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("middle_initial")]
        public string MiddleInitial { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("payment_status")]
        public string PaymentStatus { get; set; } = "paid";

        [System.Text.Json.Serialization.JsonPropertyName("referral_code")]
        public string ReferralCode { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("referred_by_code")]
        public string ReferredByCode { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("existing_email")]
        public string ExistingEmail { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("role")]
        public string Role { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("password")]
        public string Password { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("current_password")]
        public string CurrentPassword { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("terms_accepted")]
        public bool TermsAccepted { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("privacy_policy_accepted")]
        public bool PrivacyPolicyAccepted { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("registration_source")]
        public string RegistrationSource { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("send_email")]
        public bool SendEmail { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("referral_credit_delta")]
        public int ReferralCreditDelta { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("body")]
        public string Body { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("sent_by")]
        public string SentBy { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("attachment_name")]
        public string AttachmentName { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("attachment_mime_type")]
        public string AttachmentMimeType { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("attachment_base64")]
        public string AttachmentBase64 { get; set; } = string.Empty;
    }
}
