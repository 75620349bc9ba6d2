/*
 * Builds an SF3 Books Issued and Returned workbook with ClosedXML and saves it to the given path.
 * Export splits the form's books into pages of eight. For each page it builds a reduced form that
 * holds those books and the matching slice of every learner's transactions, then hands it to
 * AddSheet. AddSheet lays out the header, the male and female learner groups with COUNT totals, a
 * legend, a signature line and print settings. MergeText merges one row's columns and writes text
 * into the first cell.
 */
using ClosedXML.Excel;

namespace CyreDor.Application.Services;

/// <summary>
/// Writes the Books Issued and Returned form (SF3) directly to the selected Excel file,
/// one worksheet for every eight books.
/// </summary>
public static class BooksIssuedReturnedExcelExportService
{
    public static void Export(string path, BooksIssuedReturnedExportContext context, BooksIssuedReturnedFormStore form)
    {
        using var workbook = new XLWorkbook();
        var bookPage = 0;
        // Math.Max(1, ...) still produces one sheet when there are no books. With 19 books, the
        // loop runs at offsets 0, 8 and 16, giving three sheets.
        while (bookPage < Math.Max(1, form.Books.Count))
        {
            // Transactions are sliced with the same offset as the books, so transaction i on a
            // sheet stays lined up with book i on that sheet.
            var exportedForm = new BooksIssuedReturnedFormStore
            {
                UsesAddedBooks = true,
                Books = form.Books.Skip(bookPage).Take(8).ToList(),
                Learners = form.Learners.Select(learner => new BooksIssuedReturnedLearnerStore
                {
                    StudentId = learner.StudentId,
                    StudentName = learner.StudentName,
                    IsFemale = learner.IsFemale,
                    Remark = learner.Remark,
                    Transactions = learner.Transactions.Skip(bookPage).Take(8).ToList(),
                }).ToList(),
            };
            // With 19 books the sheet names are "SF3 Books 1-8", "SF3 Books 9-16" and "SF3 Books
            // 17-19". Up to eight books use the single fixed name.
            var sheetName = form.Books.Count <= 8 ? "School Form 3 (SF3)" : $"SF3 Books {bookPage + 1}-{Math.Min(bookPage + 8, form.Books.Count)}";
            AddSheet(workbook, context, exportedForm, sheetName);
            bookPage += 8;
        }
        workbook.SaveAs(path);
    }

    private static void AddSheet(XLWorkbook workbook, BooksIssuedReturnedExportContext context, BooksIssuedReturnedFormStore form, string name)
    {
        var worksheet = workbook.Worksheets.Add(name);
        worksheet.Style.Font.FontName = "Arial";
        worksheet.Style.Font.FontSize = 9;
        worksheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        worksheet.Column(1).Width = 4;
        worksheet.Column(2).Width = 18;
        worksheet.Column(3).Width = 18;
        worksheet.Columns(4, 19).Width = 10;
        worksheet.Column(20).Width = 28;

        MergeText(worksheet, 1, 1, 20, "School Form 3 (SF3) Books Issued and Returned");
        worksheet.Row(1).Height = 30;
        worksheet.Cell(1, 1).Style.Font.SetBold().Font.FontSize = 18;
        worksheet.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        MergeText(worksheet, 3, 1, 7, "School ID: " + context.SchoolId);
        MergeText(worksheet, 3, 8, 20, "School Year: " + context.SchoolYear);
        MergeText(worksheet, 4, 1, 20, "School Name: " + context.SchoolName);
        MergeText(worksheet, 5, 1, 7, "Grade Level: " + context.GradeLevel);
        MergeText(worksheet, 5, 8, 20, "Section: " + context.Section);

        worksheet.Range(7, 1, 8, 1).Merge().Value = "No.";
        worksheet.Range(7, 2, 8, 3).Merge().Value = "Learner's Name\n(Last Name, First Name, Middle Name)";
        worksheet.Range(7, 20, 8, 20).Merge().Value = "Remarks / Action Taken";
        // Eight column pairs are always drawn. A missing book gives a blank heading, because null
        // + "\n" + null trims to an empty string.
        for (var index = 0; index < 8; index++)
        {
            var book = form.Books.ElementAtOrDefault(index);
            // Each book takes two columns: index 0 maps to columns 4 and 5, and index 7 maps to
            // columns 18 and 19.
            var columnIndex = 4 + index * 2;
            MergeText(worksheet, 7, columnIndex, columnIndex + 1, (book?.SubjectArea + "\n" + book?.Title).Trim());
            worksheet.Cell(8, columnIndex).Value = "Date Issued";
            worksheet.Cell(8, columnIndex + 1).Value = "Date Returned";
        }

        var headers = worksheet.Range(7, 1, 8, 20);
        headers.Style.Font.Bold = true;
        headers.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headers.Style.Alignment.WrapText = true;
        headers.Style.Fill.BackgroundColor = XLColor.FromHtml("#E7EFF0");
        worksheet.Row(7).Height = 52;
        worksheet.Row(8).Height = 30;

        var row = 9;
        var totalRows = new List<int>();

        // SF3 lists the male and female groups separately, numbers each learner
        // within its group, and follows each group with its own total row.
        foreach (var female in new[] { false, true })
        {
            var firstGroupRow = row;
            var number = 1;
            // Learners are sorted by name, ignoring case, under the current culture. Numbering
            // restarts at 1 in each group.
            foreach (var learner in form.Learners.Where(learner => learner.IsFemale == female).OrderBy(learner => learner.StudentName, StringComparer.CurrentCultureIgnoreCase))
            {
                worksheet.Cell(row, 1).Value = number++;
                MergeText(worksheet, row, 2, 3, learner.StudentName.ToUpperInvariant());

                for (var index = 0; index < 8; index++)
                {
                    var transaction = learner.Transactions.ElementAtOrDefault(index);
                    // When a learner has fewer transactions than books, the remaining date cells
                    // stay empty.
                    if (transaction is null)
                    {
                        continue;
                    }

                    if (transaction.IssuedOn is { } issued)
                    {
                        worksheet.Cell(row, 4 + index * 2).Value = issued.Date;
                    }

                    // A return date takes precedence. The return code is written only when there
                    // is no return date and the code is not blank.
                    if (transaction.ReturnedOn is { } returned)
                    {
                        worksheet.Cell(row, 5 + index * 2).Value = returned.Date;
                    }
                    else if (!string.IsNullOrWhiteSpace(transaction.ReturnCode))
                    {
                        worksheet.Cell(row, 5 + index * 2).Value = transaction.ReturnCode;
                    }
                }

                worksheet.Cell(row, 20).Value = learner.Remark;
                worksheet.Row(row).Height = 24;
                row++;
            }

            // The loop runs exactly twice, so totalRows ends with two entries, which the grand
            // total row relies on.
            totalRows.Add(row);
            MergeText(worksheet, row, 1, 3, $"{number - 1} {(female ? "FEMALE" : "MALE")} | TOTAL");
            for (var column = 4; column <= 19; column++)
            {
                // An empty group has no rows to count, so the range would be inverted. A literal 0
                // is written instead.
                if (row > firstGroupRow)
                {
                    // COUNT counts only numeric cells, so dates are counted and return-code text
                    // is not. For male rows 9 to 11 with the total on row 12, column 4 gets
                    // COUNT(D9:D11).
                    worksheet.Cell(row, column).FormulaA1 = $"COUNT({worksheet.Cell(firstGroupRow, column).Address}:{worksheet.Cell(row - 1, column).Address})";
                }
                else
                {
                    worksheet.Cell(row, column).Value = 0;
                }
            }
            worksheet.Row(row).Height = 26;
            worksheet.Range(row, 1, row, 20).Style.Font.Bold = true;
            worksheet.Range(row, 1, row, 20).Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF3F4");
            row++;
        }

        // The learner count covers both groups, since every learner is either male or female.
        MergeText(worksheet, row, 1, 3, $"{form.Learners.Count} | TOTAL LEARNERS");
        for (var column = 4; column <= 19; column++)
        {
            // Each grand-total cell adds the male and female total cells in the same column.
            worksheet.Cell(row, column).FormulaA1 = $"{worksheet.Cell(totalRows[0], column).Address}+{worksheet.Cell(totalRows[1], column).Address}";
        }
        worksheet.Range(row, 1, row, 20).Style.Font.Bold = true;
        worksheet.Range(row, 1, row, 20).Style.Fill.BackgroundColor = XLColor.FromHtml("#DBE9EB");
        worksheet.Row(row).Height = 26;

        // The date format covers every data row, totals included. The total rows are then reset to
        // "0" below, so this order must be kept.
        worksheet.Range(9, 4, row - 1, 19).Style.NumberFormat.Format = "yyyy-mm-dd";
        foreach (var total in totalRows)
        {
            worksheet.Range(total, 4, total, 19).Style.NumberFormat.Format = "0";
        }
        // Centering reaches down to the grand total row, which the date format range above stops
        // short of.
        worksheet.Range(9, 4, row, 19).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        var table = worksheet.Range(7, 1, row, 20);
        table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        worksheet.Range(9, 20, row, 20).Style.Alignment.WrapText = true;

        // Leaves one blank row between the table and the legend.
        row += 2;
        MergeText(worksheet, row++, 1, 20, "RETURN CODES: FM - Force Majeure | TDO - Transferred / Dropout | NEG - Negligence");
        MergeText(worksheet, row++, 1, 20, "REMARKS: LLTR - Learner liable to replace | TLTR - Teacher liable to replace | PTL - Paid by the learner");
        // This note matches the COUNT formulas: only date cells count as returned.
        MergeText(worksheet, row++, 1, 20, "Totals count books issued and physically returned; loss codes are not counted as returned books.");
        row++;
        MergeText(worksheet, row, 1, 10, "Prepared by: " + context.Adviser);
        MergeText(worksheet, row, 11, 20, "Adviser");

        // Freezing keeps the header rows and the No. and name columns in view while scrolling.
        worksheet.SheetView.FreezeRows(8);
        worksheet.SheetView.FreezeColumns(3);
        worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        worksheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
        // One page wide, with PagesTall set to 0, fits the width to the page and leaves the height
        // free.
        worksheet.PageSetup.PagesWide = 1;
        worksheet.PageSetup.PagesTall = 0;
        // Repeats the title and column header rows at the top of every printed page.
        worksheet.PageSetup.SetRowsToRepeatAtTop(1, 8);
        worksheet.PageSetup.PrintAreas.Add(1, 1, row, 20);
        worksheet.PageSetup.Margins.Left = 0.25;
        worksheet.PageSetup.Margins.Right = 0.25;
    }

    /// <summary>
    /// Only a single row is merged. The text goes into the first cell, which is the cell that shows
    /// for a merged range.
    /// </summary>
    private static void MergeText(IXLWorksheet sheet, int row, int firstColumn, int lastColumn, string text)
    {
        sheet.Range(row, firstColumn, row, lastColumn).Merge();
        sheet.Cell(row, firstColumn).Value = text;
    }
}
