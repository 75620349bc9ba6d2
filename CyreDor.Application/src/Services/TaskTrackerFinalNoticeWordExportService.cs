/*
 * Builds a Word document of final notices to parents, one notice per learner with incomplete
 * requirements, and writes it to a file. BuildRecipients turns the store's incomplete task titles
 * into recipients, keeping only learners who have at least one. Export checks those recipients,
 * builds the document in memory, adds one notice per recipient through AppendNotice, then saves
 * the bytes to disk. AppendNotice builds text with the Paragraph, Field and Run helpers and ends
 * each notice with a table from RequirementsTable and Cell. Each notice after the first starts on
 * a new page.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CyreDor.Application.Services;

public static class TaskTrackerFinalNoticeWordExportService
{
    /// <summary>
    /// Drops learners whose title list is empty, so every recipient built here passes the check in
    /// Export. Recipient order follows the order of pairs returned by
    /// BuildIncompleteTaskTitlesByStudent.
    /// </summary>
    public static IReadOnlyList<TaskTrackerFinalNoticeRecipient> BuildRecipients(TaskTrackerStore store, string className, IEnumerable<string> studentNames, string termKey) => TaskTrackerStoreService.BuildIncompleteTaskTitlesByStudent(store, className, studentNames, termKey).Where(pair => pair.Value.Count > 0).Select(pair => new TaskTrackerFinalNoticeRecipient(pair.Key, pair.Value)).ToList();

    public static void Export(string outputPath, TaskTrackerFinalNoticeContext context, IReadOnlyList<TaskTrackerFinalNoticeRecipient> recipients)
    {
        // An empty list, or any recipient without requirements, throws before anything is built,
        // so no file is written or overwritten.
        if (recipients.Count == 0 || recipients.Any(recipient => recipient.Requirements.Count == 0))
        {
            throw new ArgumentException("Select learners with incomplete requirements.", nameof(recipients));
        }

        // The package is written into memory first. The inner using block must dispose the
        // WordprocessingDocument before ToArray so the saved package content is in the stream. The
        // stream itself stays open until the method ends.
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            document.PackageProperties.Creator = "CyreDor";
            document.PackageProperties.Title = "Final Notice to Parent/Guardian";
            var mainPart = document.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            // Font sizes are in half-points, so 22 means 11 pt for both the default text and the
            // bold Title style.
            stylesPart.Styles = new Styles(
                new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman" }, new Color { Val = "000000" }, new FontSize { Val = "22" }))),
                new Style(new StyleName { Val = "Normal" }) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
                new Style(new StyleName { Val = "Title" }, new BasedOn { Val = "Normal" }, new StyleRunProperties(new Bold(), new Color { Val = "000000" }, new FontSize { Val = "22" })) { Type = StyleValues.Paragraph, StyleId = "Title" });
            var body = mainPart.Document.Body!;
            // Passing index > 0 adds a page break before every notice except the first.
            for (var index = 0; index < recipients.Count; index++) AppendNotice(body, context, recipients[index], index > 0);
            // Section properties go after all notices so they close the body. 12240 by 15840 twips
            // is an 8.5 by 11 inch page. 1440-twip margins are one inch, and the header and footer
            // sit half an inch from the edge.
            body.Append(new SectionProperties(new PageSize { Width = 12240, Height = 15840 }, new PageMargin { Top = 1440, Bottom = 1440, Left = 1440, Right = 1440, Header = 720, Footer = 720, Gutter = 0 }));
            mainPart.Document.Save();
        }

        File.WriteAllBytes(outputPath, stream.ToArray());
    }

    private static void AppendNotice(Body body, TaskTrackerFinalNoticeContext context, TaskTrackerFinalNoticeRecipient recipient, bool startNewPage)
    {
        // The date uses the en-PH culture's full month name, a day without a leading zero and a
        // four-digit year. The same string appears in the Date field and in the reminder sentence.
        var noticeDate = context.NoticeDate.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-PH"));
        var term = context.TermKey.Trim();
        var title = Paragraph(JustificationValues.Center, 180, true, Run("FINAL NOTICE TO PARENT/GUARDIAN", true));
        // The style reference is prepended rather than appended so it comes first in the paragraph
        // properties, ahead of spacing and justification.
        title.ParagraphProperties!.PrependChild(new ParagraphStyleId { Val = "Title" });
        if (startNewPage) title.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
        body.Append(title);
        body.Append(Paragraph(JustificationValues.Center, 240, false, Run($"Regarding Incomplete/Unsubmitted Requirements for {term}", true)));
        // Field gives only the Learner line space after it, so Date, School and Grade & Section
        // sit tightly together above a gap.
        body.Append(Field("Date", noticeDate), Field("School", context.SchoolName.Trim()), Field("Grade & Section", context.GradeSection.Trim()), Field("Learner", recipient.StudentName));
        body.Append(Paragraph(JustificationValues.Left, 220, false, Run("Dear Parent/Guardian:")));
        body.Append(Paragraph(JustificationValues.Left, 220, false, Run("Greetings of peace and goodwill!")));

        body.Append(Paragraph(JustificationValues.Both, 0, false, Run("This is to formally inform you that your child, "), Run(recipient.StudentName, false, true), Run(
            ", has incomplete and/or unsubmitted academic requirements and/or assessment outputs for "), Run(term, true), Run(" in "), Run(context.SubjectName.Trim(), false, true), Run(" (Learning Area/Subject).")));

        // A blank or missing reminder channel switches to the shorter sentence. Trim is called
        // only in the branch where the channel is known to have text.
        var reminderSentence = string.IsNullOrWhiteSpace(context.ReminderChannel)
            ? "The required outputs have not yet been submitted as of "
            : $"Despite previous reminders and communication made through {context.ReminderChannel.Trim()}, the required outputs have not yet been submitted as of ";

        body.Append(Paragraph(JustificationValues.Both, 220, false, Run(reminderSentence), Run(noticeDate, false, true), Run(".")));

        body.Append(Paragraph(JustificationValues.Both, 220, false, Run("These requirements are necessary to provide sufficient evidence of your child's learning and to enable the teacher to properly assess and compute the learner's "), Run($"{term} grade.", true)));
        body.Append(Paragraph(JustificationValues.Both, 220, false, Run("In view of the upcoming "), Run($"{term} Card/Report Card Release", true), Run(", your child is hereby given a:")));
        body.Append(Paragraph(JustificationValues.Left, 0, true, Run("FINAL OPPORTUNITY TO COMPLY", true)));
        body.Append(Paragraph(JustificationValues.Both, 220, false, Run("The learner is expected to submit the following requirements, subject to the school's applicable assessment policies and procedures.")));
        body.Append(Paragraph(JustificationValues.Left, 0, true, Run("REQUIRED ACTION", true)));
        body.Append(Paragraph(JustificationValues.Left, 0, true, Run("Please ensure that the learner submits the following:")));
        body.Append(RequirementsTable(recipient.Requirements));
    }

    /// <summary>
    /// A blank value is replaced by a line of underscores for filling in by hand. Values are always
    /// underlined, and labels are always bold.
    /// </summary>
    private static Paragraph Field(string label, string value) => Paragraph(JustificationValues.Left, label == "Learner" ? 220 : 0, false, Run($"{label}: ", true), Run(string.IsNullOrWhiteSpace(value) ? "____________________________" : value, false, true));

    private static Paragraph Paragraph(JustificationValues alignment, int after, bool keepNext, params Run[] runs)
    {
        var properties = new ParagraphProperties(
            new SpacingBetweenLines { After = after.ToString(CultureInfo.InvariantCulture), Line = "240", LineRule = LineSpacingRuleValues.Auto },
            new Justification { Val = alignment });
        if (keepNext) properties.KeepNext = new KeepNext();
        var paragraph = new Paragraph(properties);
        paragraph.Append(runs);
        return paragraph;
    }

    private static Run Run(string text, bool bold = false, bool underline = false)
    {
        var properties = new RunProperties();
        if (bold) properties.Append(new Bold());
        if (underline) properties.Append(new Underline { Val = UnderlineValues.Single });
        // Preserve keeps the leading and trailing spaces of fragments such as " in ", which join
        // neighbouring runs into one sentence. Without it, Word may collapse those spaces.
        return new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    private static Table RequirementsTable(IReadOnlyList<string> requirements)
    {
        var properties = new TableProperties(
            new TableWidth { Width = "9360", Type = TableWidthUnitValues.Dxa },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" },
                new LeftBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" },
                new BottomBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" },
                new RightBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U, Color = "000000" }),
            new TableLayout { Type = TableLayoutValues.Fixed });
        // The column widths 600 + 5100 + 3660 add up to the table width of 9360 twips. That equals
        // the 12240-twip page less two 1440-twip margins. TableHeader repeats the header row on
        // each page the table spans.
        var table = new Table(properties, new TableGrid(new GridColumn { Width = "600" }, new GridColumn { Width = "5100" }, new GridColumn { Width = "3660" }),
            new TableRow(new TableRowProperties(new TableHeader()), Cell("No.", 600, true), Cell("Incomplete/Unsubmitted Requirement", 5100, true), Cell("Remarks", 3660, true)));
        // At least four numbered rows are always written. For example, two requirements give rows
        // 1 to 4, with rows 3 and 4 left blank, while six requirements give six rows. CantSplit
        // keeps each row from breaking across pages.
        for (var index = 0; index < Math.Max(4, requirements.Count); index++)
        {
            table.Append(new TableRow(new TableRowProperties(new CantSplit()), Cell($"{index + 1}.", 600), Cell(index < requirements.Count ? requirements[index] : string.Empty, 5100), Cell(string.Empty, 3660)));
        }

        return table;
    }

    /// <summary>
    /// Every cell holds one left-aligned paragraph with no space after it. There are 40-twip top
    /// and bottom margins and 75-twip side margins.
    /// </summary>
    private static TableCell Cell(string text, int width, bool header = false)
    {
        var properties = new TableCellProperties(
            new TableCellWidth { Width = width.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
            new TableCellMargin(new TopMargin { Width = "40", Type = TableWidthUnitValues.Dxa }, new LeftMargin { Width = "75", Type = TableWidthUnitValues.Dxa }, new BottomMargin { Width = "40", Type = TableWidthUnitValues.Dxa }, new RightMargin { Width = "75", Type = TableWidthUnitValues.Dxa }),
            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
        // Only header cells get the fill colour, and they also get bold text through the header
        // flag passed to Run.
        if (header) properties.Shading = new Shading { Val = ShadingPatternValues.Clear, Fill = "C5EAF4" };
        return new TableCell(properties, Paragraph(JustificationValues.Left, 0, false, Run(text, header)));
    }
}
