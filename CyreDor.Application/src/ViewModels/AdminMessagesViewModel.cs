/*
 * Loads the admin's message rows from the license admin service, keeps only rows of type "message"
 * that name a user, and groups them by trimmed username, ignoring case, into one contact row each.
 * The filtered rows are cached in _messages by RefreshContacts and read by BuildContact and
 * LoadConversation, which rebuilds the visible conversation whenever SelectedContact changes or a
 * refresh ends. Replying and clearing call the server and then run RefreshContacts again, so the
 * screen always shows the server's state instead of local edits. Sending a notification leaves the
 * cached messages and contacts untouched.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// The admin's Messages screen: every user who wrote to the admin (or was written to) as a
/// contact, and the conversation with the selected contact. Messages live on the online
/// support server; nothing is kept on this computer.
/// </summary>
public partial class AdminMessagesViewModel : ObservableObject
{
    /// <summary>
    /// Compared against a message's trimmed SentBy, ignoring case, to tell admin messages from user
    /// messages; also shown as the sender name of admin messages.
    /// </summary>
    private const string AdminSender = "Admin";

    /// <summary>
    /// Replaced as a whole by each successful refresh; a failed refresh keeps the previous rows, so
    /// the current conversation stays visible.
    /// </summary>
    private List<OnlineUserMessageRow> _messages = [];

    public ObservableCollection<MessageContactRow> Contacts { get; } = [];
    public ObservableCollection<AdminChatMessage> ConversationMessages { get; } = [];

    /// <summary>
    /// Raised after the conversation list is rebuilt, so the view can scroll to the newest
    /// message.
    /// </summary>
    public event EventHandler? ConversationLoaded;

    [ObservableProperty]
    private MessageContactRow? selectedContact;

    [ObservableProperty]
    private string replyText = string.Empty;

    [ObservableProperty]
    private string notificationTitle = string.Empty;

    [ObservableProperty]
    private string notificationText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusText = string.Empty;

    partial void OnSelectedContactChanged(MessageContactRow? value) => LoadConversation();

    /// <summary>
    /// Reloads all messages from the server. Contacts are ordered newest conversation first, and
    /// the selected contact stays selected when it is still listed.
    /// </summary>
    [RelayCommand]
    private async Task RefreshContacts()
    {
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound ObservableCollections
            // below require.
            var response = await LicenseAdminService.ListAdminMessagesAsync().ConfigureAwait(true);
            if (!response.IsSuccess)
            {
                // Contacts and _messages are left as they were; the finally block still clears
                // IsBusy.
                StatusText = string.IsNullOrWhiteSpace(response.Message) ? "Messages could not be loaded." : response.Message;
                return;
            }

            // Rows of any other MessageType, or with a blank username, are dropped here and never
            // reach a contact or a conversation.
            _messages = response.UserMessages
                .Where(message => string.Equals(message.MessageType, "message", StringComparison.OrdinalIgnoreCase)
                                  && !string.IsNullOrWhiteSpace(message.Username))
                .ToList();

            // The key is read before the list is rebuilt, so the same user can be selected again
            // among the new row objects.
            var selectedKey = SelectedContact?.IdentityKey;
            Contacts.Clear();
            // Grouping ignores case and surrounding spaces, so "Ana " and "ana" form one contact
            // whose key is the first spelling met; contacts are then ordered by their newest
            // message, newest first.
            foreach (var contact in _messages
                         .GroupBy(message => message.Username.Trim(), StringComparer.OrdinalIgnoreCase)
                         .Select(BuildContact)
                         .OrderByDescending(contact => contact.LastMessageAt))
            {
                Contacts.Add(contact);
            }

            // When the previous contact is gone, the newest conversation is chosen, or null when
            // no contacts remain.
            SelectedContact = Contacts.FirstOrDefault(contact => string.Equals(contact.IdentityKey, selectedKey, StringComparison.OrdinalIgnoreCase))
                ?? Contacts.FirstOrDefault();
            // Called directly because the generated setter skips OnSelectedContactChanged when the
            // new value equals the old one, which would leave the conversation stale.
            LoadConversation();
            // For example, 1 contact gives "1 conversation" and 3 give "3 conversations".
            StatusText = Contacts.Count == 0 ? "No messages yet." : $"{Contacts.Count} conversation{(Contacts.Count == 1 ? string.Empty : "s")}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends the reply text to the selected contact, then reloads the conversation.
    /// </summary>
    [RelayCommand]
    private async Task SendReply()
    {
        var contact = SelectedContact;
        if (contact is null || string.IsNullOrWhiteSpace(ReplyText))
        {
            AppMessageBox.Show("Choose a conversation and type a message first.", "Messages", MessageBoxImage.Information);
            return;
        }

        // With a latest subject of "Login issue" the reply is titled "Re: Login issue".
        var title = contact.HasLastMessageSubject ? "Re: " + contact.LastMessageSubject : "Message from Admin";
        var response = await LicenseAdminService.SendUserMessageAsync(
            contact.Username,
            contact.ActivationCode ?? string.Empty,
            contact.EmailAddress ?? string.Empty,
            title,
            ReplyText).ConfigureAwait(true);
        if (!response.IsSuccess)
        {
            AppMessageBox.Show(response.Message, "Message Not Sent", MessageBoxImage.Warning);
            return;
        }

        ReplyText = string.Empty;
        // The sent message appears only after this reload from the server; it is never added
        // locally.
        await RefreshContacts().ConfigureAwait(true);
    }

    /// <summary>
    /// Sends a notification to every user's bell.
    /// </summary>
    [RelayCommand]
    private async Task SendNotification()
    {
        if (string.IsNullOrWhiteSpace(NotificationTitle) || string.IsNullOrWhiteSpace(NotificationText))
        {
            AppMessageBox.Show("Enter a title and a message for the notification.", "Notifications", MessageBoxImage.Information);
            return;
        }

        var response = await LicenseAdminService.SendUserNotificationAsync(NotificationTitle, NotificationText).ConfigureAwait(true);
        AppMessageBox.Show(
            response.IsSuccess ? "The notification was sent to all users." : response.Message,
            response.IsSuccess ? "Notification Sent" : "Notification Not Sent",
            response.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // The fields are kept on failure so the same text can be sent again.
        if (response.IsSuccess)
        {
            NotificationTitle = string.Empty;
            NotificationText = string.Empty;
        }
    }

    /// <summary>
    /// Deletes the selected conversation on the server after confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ClearConversation()
    {
        var contact = SelectedContact;
        // With no contact selected, the method returns before any confirmation dialog is shown.
        if (contact is null ||
            !AppMessageBox.ShowChoice(
                $"Delete the whole conversation with {contact.DisplayName}?",
                "Clear Conversation",
                "Delete",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        var response = await LicenseAdminService.ClearUserMessagesAsync(
            contact.Username,
            contact.ActivationCode ?? string.Empty,
            contact.EmailAddress ?? string.Empty).ConfigureAwait(true);
        if (!response.IsSuccess)
        {
            AppMessageBox.Show(response.Message, "Conversation Not Cleared", MessageBoxImage.Warning);
            return;
        }

        await RefreshContacts().ConfigureAwait(true);
    }

    /// <summary>
    /// Shows the cached rows whose trimmed username matches the contact's IdentityKey, ignoring
    /// case, oldest first; it makes no server call.
    /// </summary>
    private void LoadConversation()
    {
        ConversationMessages.Clear();
        var contact = SelectedContact;
        if (contact is not null)
        {
            foreach (var message in _messages
                         .Where(message => string.Equals(message.Username.Trim(), contact.IdentityKey, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(message => message.CreatedAtLocal))
            {
                var isFromAdmin = IsFromAdmin(message);
                ConversationMessages.Add(new AdminChatMessage(
                    message.Username.Trim(),
                    isFromAdmin ? AdminSender : (string.IsNullOrWhiteSpace(message.SentBy) ? contact.DisplayName : message.SentBy.Trim()),
                    message.Body?.Trim() ?? string.Empty,
                    message.CreatedAtLocal,
                    isFromAdmin,
                    message.AttachmentDisplayName ?? string.Empty));
            }
        }

        // Raised even when no contact is selected and the list was left empty.
        ConversationLoaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A contact is unread when the newest message of the conversation came from the user.
    /// </summary>
    private static MessageContactRow BuildContact(IGrouping<string, OnlineUserMessageRow> conversation)
    {
        // First cannot fail here, because a GroupBy group always holds at least one row.
        var latest = conversation.OrderByDescending(message => message.CreatedAtLocal).First();
        var fromUser = conversation.Where(message => !IsFromAdmin(message)).OrderByDescending(message => message.CreatedAtLocal).FirstOrDefault();
        // Uses the SentBy of the newest row the user sent; with no such row, or a blank SentBy,
        // the trimmed username key is used instead.
        var displayName = string.IsNullOrWhiteSpace(fromUser?.SentBy) ? conversation.Key : fromUser!.SentBy.Trim();
        // The activation code and email are the first non-blank values in the group's row order;
        // the final argument is true when the newest message did not come from the admin.
        return new MessageContactRow(
            conversation.Key,
            conversation.Key,
            conversation.Select(message => message.ActivationCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)),
            displayName,
            BuildInitials(displayName),
            "Message",
            conversation.Select(message => message.Email).FirstOrDefault(email => !string.IsNullOrWhiteSpace(email)),
            latest.Title?.Trim() ?? string.Empty,
            latest.Body?.Trim() ?? string.Empty,
            latest.CreatedAtLocal,
            false,
            !IsFromAdmin(latest));
    }

    private static bool IsFromAdmin(OnlineUserMessageRow message) =>
        string.Equals(message.SentBy?.Trim(), AdminSender, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the uppercased first letter of up to two words: "maria de leon" gives "MD"; a name
    /// with no words gives "NA".
    /// </summary>
    private static string BuildInitials(string name)
    {
        var initials = new string(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(word => char.ToUpperInvariant(word[0]))
            .ToArray());
        return string.IsNullOrEmpty(initials) ? "NA" : initials;
    }
}
