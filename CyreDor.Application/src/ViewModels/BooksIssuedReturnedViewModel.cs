/*
 * Holds the editable state of a book issue and return register. Each book column carries a
 * reference prefix, start and digit count, and issued and returned totals. Each learner carries a
 * remark and a list of transactions. A transaction closes with either a return date or a return
 * code, and setting one clears the other. Validation messages are exposed through IDataErrorInfo,
 * and learners and transactions convert to store objects through ToStore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public sealed partial class BooksIssuedReturnedBook(int number) : ObservableObject
    {
        public int Number { get; } = number;
        /// <summary>
        /// A blank subject falls back to "Book", so number 3 with subject " Maths " shows "3.
        /// Maths", and with no subject shows "3. Book".
        /// </summary>
        public string DisplayName => $"{Number}. {(string.IsNullOrWhiteSpace(SubjectArea) ? "Book" : SubjectArea.Trim())}";
        public string HeaderText
        {
            get
            {
                // With no title, this returns the trimmed subject, which may be an empty string.
                if (string.IsNullOrWhiteSpace(Title)) return SubjectArea.Trim();
                return string.IsNullOrWhiteSpace(SubjectArea) ? Title.Trim() : SubjectArea.Trim() + " - " + Title.Trim();
            }
        }
        [ObservableProperty] private string referencePrefix = string.Empty;
        [ObservableProperty] private int referenceStart = 1;
        [ObservableProperty] private int referenceDigits = 2;
        /// <summary>
        /// Raises change notices for the two computed names, since neither has its own backing
        /// field.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName)), NotifyPropertyChangedFor(nameof(HeaderText))] private string subjectArea = string.Empty;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HeaderText))] private string title = string.Empty;
        [ObservableProperty] private int issuedCount;
        [ObservableProperty] private int returnedCount;
    }

    public sealed class BooksIssuedReturnedTransaction : ObservableObject, IDataErrorInfo
    {
        private string bookReferenceNumber = string.Empty;
        private DateTime? issuedOn;
        private DateTime? returnedOn;
        private string returnCode = string.Empty;
        public string BookReferenceNumber { get => bookReferenceNumber; set => SetProperty(ref bookReferenceNumber, value ?? string.Empty); }
        /// <summary>
        /// Only the date part is kept, so the return-before-issue check compares whole days.
        /// </summary>
        public DateTime? IssuedOn { get => issuedOn; set { if (SetProperty(ref issuedOn, value?.Date)) NotifyStateChanged(); } }
        /// <summary>
        /// Setting a date clears any return code. Clearing the code to empty does not touch
        /// ReturnedOn, so the two setters do not loop.
        /// </summary>
        public DateTime? ReturnedOn { get => returnedOn; set { if (SetProperty(ref returnedOn, value?.Date)) { if (value.HasValue) ReturnCode = string.Empty; NotifyStateChanged(); } } }
        /// <summary>
        /// Input is trimmed and upper-cased, so " fm " is stored as "FM". A non-empty code clears
        /// the return date, and setting the date to null leaves the code alone.
        /// </summary>
        public string ReturnCode { get => returnCode; set { var normalized = (value ?? string.Empty).Trim().ToUpperInvariant(); if (SetProperty(ref returnCode, normalized)) { if (normalized.Length > 0) ReturnedOn = null; NotifyStateChanged(); } } }
        public bool IsOutstanding => IssuedOn.HasValue && !ReturnedOn.HasValue && ReturnCode.Length == 0;
        /// <summary>
        /// A return-date message takes priority, and the code message shows only when the date has
        /// none.
        /// </summary>
        public string Error => string.IsNullOrEmpty(this[nameof(ReturnedOn)]) ? this[nameof(ReturnCode)] : this[nameof(ReturnedOn)];
        public string this[string columnName] => columnName switch
        {
            nameof(ReturnedOn) when ReturnedOn.HasValue && !IssuedOn.HasValue => "Enter the date issued first.",
            nameof(ReturnedOn) when ReturnedOn.HasValue && IssuedOn.HasValue && ReturnedOn.Value < IssuedOn.Value => "The return date cannot be before the issue date.",
            nameof(ReturnCode) when ReturnCode.Length > 0 && !IssuedOn.HasValue => "Enter the date issued first.",
            nameof(ReturnCode) when ReturnCode.Length > 0 && ReturnCode is not ("FM" or "TDO" or "NEG") => "Choose FM, TDO, or NEG.",
            _ => string.Empty
        };

        /// <summary>
        /// Error and IsOutstanding are computed from other fields, so they need explicit change
        /// notices after dates or codes change.
        /// </summary>
        private void NotifyStateChanged()
        {
            OnPropertyChanged(nameof(Error));
            OnPropertyChanged(nameof(IsOutstanding));
        }

        public BooksIssuedReturnedTransactionStore ToStore() => new()
        {
            BookReferenceNumber = BookReferenceNumber,
            IssuedOn = IssuedOn,
            ReturnedOn = ReturnedOn,
            ReturnCode = ReturnCode
        };
    }

    public sealed partial class BooksIssuedReturnedLearner : ObservableObject
    {
        public int Number { get; init; }
        public string Name { get; init; } = string.Empty;
        public int StudentId { get; init; }
        public bool IsFemale { get; init; }
        public List<BooksIssuedReturnedTransaction> Transactions { get; } = [];
        [ObservableProperty] private string remark = string.Empty;

        /// <summary>
        /// Name is stored as StudentName, and each transaction is converted through its own
        /// ToStore.
        /// </summary>
        public BooksIssuedReturnedLearnerStore ToStore() => new()
        {
            StudentId = StudentId,
            StudentName = Name,
            IsFemale = IsFemale,
            Remark = Remark,
            Transactions = Transactions.Select(transaction => transaction.ToStore()).ToList()
        };
    }
}
