/*
 * Backs a contact page where the logged-in user writes a message to the admin, can attach one
 * image, and views an inbox or outbox in a popup. Sending checks the body and photo, reads the
 * photo into base64, and calls LicenseAdminService.SendContactMessageAsync. On success it stores a
 * copy through ContactMailboxStoreService, so the outbox is read locally while the inbox is
 * fetched from the service. Both loaders clear and refill the shared MailboxMessages collection,
 * whose change events refresh the has-messages and empty-state flags. The generated observable
 * properties use partial On...Changed hooks to notify the computed properties that depend on them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class ContactViewModel : ObservableObject
    {
        /// <summary>
        /// The photo size limit is checked twice: against FileInfo.Length when a photo is picked,
        /// and against the bytes actually read when the message is sent.
        /// </summary>
        private const long MaxAttachmentBytes = 1_500_000;

        /// <summary>
        /// OnMessageBodyChanged cuts the body to this length as it is typed, and SendMessage checks
        /// the trimmed body against it again.
        /// </summary>
        public int MaxMessageCharacters => 800;

        public string PageTitle => "Contact";
        public string PageSubtitle => "Send a message to the CyreDor Admin.";

        /// <summary>
        /// An empty or whitespace path means no photo. This flag drives the button and status texts
        /// and lets a photo-only message pass the send check.
        /// </summary>
        public bool HasSelectedPhoto => !string.IsNullOrWhiteSpace(SelectedPhotoPath);

        public bool IsInboxSelected => string.Equals(SelectedMailbox, "Inbox", StringComparison.OrdinalIgnoreCase);
        public bool IsOutboxSelected => string.Equals(SelectedMailbox, "Outbox", StringComparison.OrdinalIgnoreCase);
        public bool HasMailboxMessages => MailboxMessages.Count > 0;
        /// <summary>
        /// Shows the empty-state text only when no load is running and the list has no rows. Both
        /// inputs raise change notifications, so the view stays in step.
        /// </summary>
        public bool IsMailboxEmptyVisible => !IsMailboxLoading && !HasMailboxMessages;
        public string MailboxLoadingText => IsInboxSelected ? "Loading messages from Admin..." : "Loading sent messages...";

        public string InsertPhotoButtonText => HasSelectedPhoto ? "Change Photo" : "Insert Photo";

        public string PhotoStatusText => HasSelectedPhoto
            ? $"Attached photo: {SelectedPhotoFileName}"
            : "Optional: attach a photo for Admin to review.";

        /// <summary>
        /// Counts the raw, untrimmed body. For example, a body of 120 characters gives "120 / 800".
        /// </summary>
        public string MessageCharacterCountText => $"{(MessageBody ?? string.Empty).Length} / {MaxMessageCharacters}";

        /// <summary>
        /// Falls back from the full name to the username, and shows "Unknown User" when no one is
        /// logged in. The same value goes into the send call, the stored outbox copy, and the
        /// default sender of outbox rows.
        /// </summary>
        public string SenderName
        {
            get
            {
                var user = LoginSecurityService.CurrentUser;

                if (user == null)
                {
                    return "Unknown User";
                }

                if (!string.IsNullOrWhiteSpace(user.FullName))
                {
                    return user.FullName;
                }

                return user.Username;
            }
        }

        /// <summary>
        /// The default topic "General Concern" is also the fallback that SendMessage uses when the
        /// selected topic is blank.
        /// </summary>
        public ObservableCollection<string> ContactTopicOptions { get; } = new ObservableCollection<string>
        {
            "General Concern",
            "Technical Support",
            "Account Concern",
            "Feature Suggestion"
        };

        /// <summary>
        /// Shared by both mailboxes; LoadInboxMessages and LoadOutboxMessages each clear it before
        /// adding rows.
        /// </summary>
        public ObservableCollection<ContactMailboxMessage> MailboxMessages { get; } = new ObservableCollection<ContactMailboxMessage>();

        [ObservableProperty]
        private string selectedContactTopic = "General Concern";

        [ObservableProperty]
        private string messageSubject = string.Empty;

        [ObservableProperty]
        private string messageBody = string.Empty;

        [ObservableProperty]
        private string selectedPhotoPath = string.Empty;

        [ObservableProperty]
        private string selectedPhotoFileName = "No photo selected";

        [ObservableProperty]
        private bool isSending;

        [ObservableProperty]
        private string helperText = "Your message will be sent to the Admin inbox.";

        /// <summary>
        /// Starts as "Outbox", which matches the default popup title, subtitle and empty text
        /// below.
        /// </summary>
        [ObservableProperty]
        private string selectedMailbox = "Outbox";

        [ObservableProperty]
        private bool isMailboxPopupOpen;

        [ObservableProperty]
        private bool isMailboxLoading;

        [ObservableProperty]
        private string mailboxPopupTitle = "Outbox";

        [ObservableProperty]
        private string mailboxPopupSubtitle = "Messages you sent to CyreDor Admin.";

        [ObservableProperty]
        private string mailboxEmptyText = "No sent messages yet.";

        public ContactViewModel()
        {
            // Clear and each Add raise CollectionChanged, so HasMailboxMessages and
            // IsMailboxEmptyVisible are re-announced after every change to the list.
            MailboxMessages.CollectionChanged += (_, _) => RaiseMailboxMessagesChanged();
        }

        /// <summary>
        /// Setting MessageBody to the cut value runs this hook again with a legal length, and that
        /// second run raises the count text. Example: pasting 805 characters gives 800 characters,
        /// and the count then reads "800 / 800".
        /// </summary>
        partial void OnMessageBodyChanged(string value)
        {
            if (!string.IsNullOrEmpty(value) && value.Length > MaxMessageCharacters)
            {
                MessageBody = value[..MaxMessageCharacters];
                return;
            }

            OnPropertyChanged(nameof(MessageCharacterCountText));
        }

        partial void OnSelectedPhotoPathChanged(string value)
        {
            OnPropertyChanged(nameof(HasSelectedPhoto));
            OnPropertyChanged(nameof(InsertPhotoButtonText));
            OnPropertyChanged(nameof(PhotoStatusText));
        }

        partial void OnSelectedPhotoFileNameChanged(string value)
        {
            OnPropertyChanged(nameof(PhotoStatusText));
        }

        partial void OnSelectedMailboxChanged(string value)
        {
            OnPropertyChanged(nameof(IsInboxSelected));
            OnPropertyChanged(nameof(IsOutboxSelected));
            OnPropertyChanged(nameof(MailboxLoadingText));
        }

        partial void OnIsMailboxLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsMailboxEmptyVisible));
            OnPropertyChanged(nameof(MailboxLoadingText));
        }

        /// <summary>
        /// The labels and popup are set before the await, so the popup opens with inbox texts while
        /// LoadInboxMessages raises the loading flag and fetches.
        /// </summary>
        [RelayCommand]
        private async Task ShowInbox()
        {
            SelectedMailbox = "Inbox";
            MailboxPopupTitle = "Inbox";
            MailboxPopupSubtitle = "Messages from CyreDor Admin.";
            MailboxEmptyText = "No admin messages yet.";
            IsMailboxPopupOpen = true;
            HelperText = "Inbox selected. Showing messages from Admin.";
            await LoadInboxMessages();
        }

        /// <summary>
        /// The outbox comes from the local store, so it loads synchronously with no loading state.
        /// </summary>
        [RelayCommand]
        private void ShowOutbox()
        {
            SelectedMailbox = "Outbox";
            MailboxPopupTitle = "Outbox";
            MailboxPopupSubtitle = "Messages you sent to CyreDor Admin.";
            MailboxEmptyText = "No sent messages yet.";
            IsMailboxPopupOpen = true;
            HelperText = "Outbox selected. Showing messages you sent to Admin.";
            LoadOutboxMessages();
        }

        [RelayCommand]
        private void CloseMailboxPopup()
        {
            IsMailboxPopupOpen = false;
        }

        /// <summary>
        /// Reloads whichever mailbox is selected; any value other than "Inbox" reloads the outbox.
        /// </summary>
        [RelayCommand]
        private async Task RefreshMailbox()
        {
            if (IsInboxSelected)
            {
                await LoadInboxMessages();
                return;
            }

            LoadOutboxMessages();
        }

        /// <summary>
        /// Validates in this order: the file exists, the extension maps to a MIME type, and the
        /// size is within the limit. On any failure it returns false with a reason and leaves the
        /// current photo unchanged. For example, a 2,000,000-byte PNG fails the size check. On
        /// success errorMessage is empty.
        /// </summary>
        public bool TrySetSelectedPhoto(string fileName, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
            {
                errorMessage = "Select an existing photo file first.";
                return false;
            }

            var extension = Path.GetExtension(fileName);
            var mimeType = GetImageMimeType(extension);

            if (mimeType == null)
            {
                errorMessage = "Please choose a JPG, JPEG, PNG, BMP, GIF, or WEBP photo.";
                return false;
            }

            var fileInfo = new FileInfo(fileName);

            if (fileInfo.Length > MaxAttachmentBytes)
            {
                errorMessage = "The selected photo is too large. Please choose an image up to 1.5 MB.";
                return false;
            }

            SelectedPhotoPath = fileName;
            SelectedPhotoFileName = Path.GetFileName(fileName);
            HelperText = "Photo attached. It will be sent with your message.";
            return true;
        }

        /// <summary>
        /// Restores the same values the fields start with. SendMessage also calls it after a
        /// successful send.
        /// </summary>
        [RelayCommand]
        private void ClearPhoto()
        {
            SelectedPhotoPath = string.Empty;
            SelectedPhotoFileName = "No photo selected";
            HelperText = "Photo removed. Your message will be sent to the Admin inbox.";
        }

        [RelayCommand]
        private async Task SendMessage()
        {
            // Returns at once while an earlier send is still awaiting the service, so the same
            // message is not sent twice.
            if (IsSending)
            {
                return;
            }

            var user = LoginSecurityService.CurrentUser;

            if (user == null)
            {
                AppMessageBox.Show(
                    "Please log in first before sending a message.",
                    "Login Required",
                    MessageBoxImage.Warning);

                return;
            }

            // Trimming first means a whitespace-only body counts as empty, so it passes only when
            // a photo is attached.
            var trimmedBody = (MessageBody ?? string.Empty).Trim();

            if (trimmedBody.Length > MaxMessageCharacters)
            {
                AppMessageBox.Show(
                    $"Please keep your message within {MaxMessageCharacters} characters.",
                    "Message Too Long",
                    MessageBoxImage.Warning);

                return;
            }

            if (string.IsNullOrWhiteSpace(trimmedBody) && !HasSelectedPhoto)
            {
                AppMessageBox.Show(
                    "Type a message or insert a photo first.",
                    "Message Required",
                    MessageBoxImage.Warning);

                return;
            }

            // The title is the custom subject if it is not blank, otherwise the topic, otherwise
            // "General Concern". Example: subject "  " with topic "Technical Support" gives the
            // title "Technical Support".
            var customSubject = (MessageSubject ?? string.Empty).Trim();
            var topic = string.IsNullOrWhiteSpace(SelectedContactTopic)
                ? "General Concern"
                : SelectedContactTopic.Trim();
            var finalTitle = string.IsNullOrWhiteSpace(customSubject) ? topic : customSubject;
            var attachmentName = string.Empty;
            var attachmentMimeType = string.Empty;
            var attachmentBase64 = string.Empty;

            // Any failure to read the file ends the send here, before IsSending is set. An
            // unrecognized extension leaves the MIME type as an empty string.
            if (HasSelectedPhoto)
            {
                try
                {
                    var extension = Path.GetExtension(SelectedPhotoPath);
                    attachmentMimeType = GetImageMimeType(extension) ?? string.Empty;

                    // ConfigureAwait(true) resumes on the captured context, so the property
                    // changes and message boxes that follow run where they started.
                    var attachmentBytes = await File.ReadAllBytesAsync(SelectedPhotoPath).ConfigureAwait(true);

                    if (attachmentBytes.Length > MaxAttachmentBytes)
                    {
                        AppMessageBox.Show(
                            "The selected photo is too large. Please choose an image up to 1.5 MB.",
                            "Photo Too Large",
                            MessageBoxImage.Warning);
                        return;
                    }

                    attachmentName = SelectedPhotoFileName;
                    // Base64 turns every 3 bytes into 4 characters, so a photo at the
                    // 1,500,000-byte limit becomes 2,000,000 characters.
                    attachmentBase64 = Convert.ToBase64String(attachmentBytes);
                }
                catch
                {
                    AppMessageBox.Show(
                        "The selected photo could not be read. Please choose another photo.",
                        "Photo Not Available",
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // Stays null when the call throws, and the failure branch below treats that the same
            // as an unsuccessful response.
            LicenseAdminResponse? response = null;
            IsSending = true;
            HelperText = HasSelectedPhoto
                ? "Sending your message and photo to Admin..."
                : "Sending your message to Admin...";

            try
            {
                response = await LicenseAdminService.SendContactMessageAsync(
                    user.ActivationCode,
                    user.Username,
                    user.EmailAddress,
                    SenderName,
                    finalTitle,
                    trimmedBody,
                    attachmentName,
                    attachmentMimeType,
                    attachmentBase64).ConfigureAwait(true);
            }
            catch
            {
                response = null;
            }
            finally
            {
                // This runs even if the send throws. A thrown exception leaves the response null,
                // so the failure path below reports it after the sending flag is cleared.
                IsSending = false;
            }

            // The subject, body and photo are kept, so the user can retry. The service's own
            // message is shown when there is one.
            if (response == null || !response.IsSuccess)
            {
                HelperText = "Message was not sent yet. Please try again.";

                AppMessageBox.Show(
                    response?.Message ?? "Could not send message to Admin.",
                    "Message Not Sent",
                    MessageBoxImage.Warning);

                return;
            }

            // Passes the server's message id and creation time when the response has them;
            // SaveSentMessageToOutbox fills in a local id and time when they are missing.
            SaveSentMessageToOutbox(
                response.UserMessage?.Id,
                topic,
                finalTitle,
                trimmedBody,
                attachmentName,
                response.UserMessage?.CreatedAtLocal);

            // ClearPhoto sets its own helper text, which the next line replaces with the sent
            // confirmation.
            MessageSubject = string.Empty;
            MessageBody = string.Empty;
            ClearPhoto();
            HelperText = "Your message was sent to Admin.";

            // SelectedMailbox was just set to Outbox, so the list reloads only when the popup is
            // already open.
            SelectedMailbox = "Outbox";
            MailboxPopupTitle = "Outbox";
            MailboxPopupSubtitle = "Messages you sent to CyreDor Admin.";
            MailboxEmptyText = "No sent messages yet.";
            if (IsMailboxPopupOpen && IsOutboxSelected)
            {
                LoadOutboxMessages();
            }

            AppMessageBox.Show(
                "Your message was sent to Admin successfully.",
                "Message Sent",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears the list first so rows from the other mailbox never show during the fetch. With
        /// no user it only sets the empty text and never raises the loading flag. Errors from the
        /// service and thrown exceptions both leave an empty list with an explanatory text, and
        /// finally always lowers the loading flag.
        /// </summary>
        private async Task LoadInboxMessages()
        {
            MailboxMessages.Clear();

            var user = LoginSecurityService.CurrentUser;

            if (user == null)
            {
                MailboxEmptyText = "Please log in first to view your inbox.";
                return;
            }

            IsMailboxLoading = true;

            try
            {
                var response = await LicenseAdminService.ListUserMessagesAsync(
                    user.ActivationCode,
                    user.Username,
                    user.EmailAddress,
                    "message").ConfigureAwait(true);

                if (!response.IsSuccess)
                {
                    MailboxEmptyText = string.IsNullOrWhiteSpace(response.Message)
                        ? "Inbox could not be loaded. Please try again."
                        : response.Message;
                    return;
                }

                // Keeps rows of type "message" in any letter case that pass IsAdminInboxMessage,
                // sorts newest first, and takes at most 50. For example, of 70 matching rows only
                // the 50 newest are shown. Blank sender, title or body fields get fixed display
                // defaults.
                var admins = response.UserMessages
                    .Where(message => string.Equals(message.MessageType, "message", StringComparison.OrdinalIgnoreCase))
                    .Where(IsAdminInboxMessage)
                    .OrderByDescending(message => message.CreatedAtLocal)
                    .Take(50)
                    .Select(message => new ContactMailboxMessage(
                        string.IsNullOrWhiteSpace(message.SentBy) ? "CyreDor Admin" : message.SentBy.Trim(),
                        string.IsNullOrWhiteSpace(message.Title) ? "Message from Admin" : message.Title.Trim(),
                        string.IsNullOrWhiteSpace(message.Body) ? "No message body." : message.Body.Trim(),
                        message.CreatedAtLocal,
                        message.AttachmentDisplayName,
                        message.HasAttachment));

                // The query is deferred and runs here, and each Add raises the collection
                // notifications.
                foreach (var admin in admins)
                {
                    MailboxMessages.Add(admin);
                }

                MailboxEmptyText = "No admin messages yet.";
            }
            catch
            {
                MailboxEmptyText = "Inbox could not be loaded. Please check your connection and try again.";
            }
            finally
            {
                IsMailboxLoading = false;
            }
        }

        /// <summary>
        /// Shows the newest 50 stored outbox rows. A photo-only send stores an empty body, which is
        /// displayed as "Photo attachment sent.". The attachment flag comes from whether an
        /// attachment name was stored.
        /// </summary>
        private void LoadOutboxMessages()
        {
            MailboxMessages.Clear();

            var outboxRows = ContactMailboxStoreService.LoadOutboxForCurrentUser()
                .Messages
                .OrderByDescending(message => message.SentAt)
                .Take(50)
                .Select(message => new ContactMailboxMessage(
                    string.IsNullOrWhiteSpace(message.SentBy) ? SenderName : message.SentBy.Trim(),
                    string.IsNullOrWhiteSpace(message.Title) ? "Message to Admin" : message.Title.Trim(),
                    string.IsNullOrWhiteSpace(message.Body) ? "Photo attachment sent." : message.Body.Trim(),
                    message.SentAt,
                    message.AttachmentName,
                    !string.IsNullOrWhiteSpace(message.AttachmentName)));

            foreach (var row in outboxRows)
            {
                MailboxMessages.Add(row);
            }

            MailboxEmptyText = "No sent messages yet.";
            IsMailboxLoading = false;
        }

        /// <summary>
        /// The id is the trimmed server id, or a new GUID in "N" format (32 hex digits without
        /// hyphens). The sent time is the server time when it is later than DateTime.MinValue,
        /// otherwise the local DateTime.Now.
        /// </summary>
        private void SaveSentMessageToOutbox(
            string? messageId,
            string topic,
            string title,
            string body,
            string attachmentName,
            DateTime? sentAt)
        {
            ContactMailboxStoreService.AddOutboxMessageForCurrentUser(new ContactOutboxMessageStore
            {
                Id = string.IsNullOrWhiteSpace(messageId) ? Guid.NewGuid().ToString("N") : messageId.Trim(),
                Topic = topic,
                Title = title,
                Body = body,
                SentBy = SenderName,
                AttachmentName = attachmentName,
                SentAt = sentAt.HasValue && sentAt.Value > DateTime.MinValue ? sentAt.Value : DateTime.Now
            });
        }

        /// <summary>
        /// Runs on every change to MailboxMessages through the handler attached in the constructor.
        /// </summary>
        private void RaiseMailboxMessagesChanged()
        {
            OnPropertyChanged(nameof(HasMailboxMessages));
            OnPropertyChanged(nameof(IsMailboxEmptyVisible));
        }

        /// <summary>
        /// Trims and lowercases the extension, so ".PNG " maps to "image/png". A null or empty
        /// extension, or any unlisted one, returns null, which TrySetSelectedPhoto treats as
        /// unsupported.
        /// </summary>
        private static string? GetImageMimeType(string extension)
        {
            return (extension ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".bmp" => "image/bmp",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => null
            };
        }

        /// <summary>
        /// Used as a Where predicate in LoadInboxMessages. For example, "Admin Team" passes and
        /// "Support" does not.
        /// </summary>
        private static bool IsAdminInboxMessage(OnlineUserMessageRow message)
        {
            var sender = (message.SentBy ?? string.Empty).Trim();

            // Any sender containing "Admin" in any case counts, such as "CyreDor Admin". A blank
            // sender also counts as admin.
            return string.IsNullOrWhiteSpace(sender)
                || sender.Equals("Admin", StringComparison.OrdinalIgnoreCase)
                || sender.Contains("Admin", StringComparison.OrdinalIgnoreCase);
        }
    }
}
