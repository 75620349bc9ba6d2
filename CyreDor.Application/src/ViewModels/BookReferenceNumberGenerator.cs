using System.Globalization;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Fills blank book reference numbers for one book column of the SF3 form.
/// </summary>
public static class BookReferenceNumberGenerator
{
    /// <summary>
    /// Gives every transaction with a blank reference the next free number, in order, as prefix
    /// plus the number padded to the given digits: prefix "MATH-", start 1 and 3 digits give
    /// MATH-001, MATH-002, and so on. Numbers that another transaction already holds are skipped,
    /// and filled references are left as they are. Returns how many references were created.
    /// </summary>
    public static int FillMissing(IEnumerable<BooksIssuedReturnedTransaction> transactions, string prefix, int start, int digits)
    {
        var rows = transactions.ToList();
        var usedReferences = new HashSet<string>(
            rows.Select(row => row.BookReferenceNumber.Trim()).Where(reference => reference.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var format = "D" + digits.ToString(CultureInfo.InvariantCulture);
        var next = start;
        var created = 0;
        foreach (var row in rows.Where(row => string.IsNullOrWhiteSpace(row.BookReferenceNumber)))
        {
            string reference;
            do
            {
                reference = prefix + next.ToString(format, CultureInfo.InvariantCulture);
                next++;
            }
            while (!usedReferences.Add(reference));

            row.BookReferenceNumber = reference;
            created++;
        }

        return created;
    }
}
