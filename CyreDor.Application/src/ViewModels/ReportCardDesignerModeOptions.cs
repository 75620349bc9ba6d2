/*
 * Holds the text, file-dialog settings, storage names and visibility flags for a designer screen,
 * as two shared presets. ReportCard is a plain new instance, so it carries every default declared
 * below. CertificateMaker sets every property in its initializer, swapping report card wording for
 * certificate wording and reversing the three flags. All properties are init-only, so an instance
 * cannot change once created and the static presets stay fixed.
 */
namespace CyreDor.Application.ViewModels;

public sealed class ReportCardDesignerModeOptions
{
    /// <summary>
    /// Created once when the type is initialised and returned on every get. Any property given a
    /// default below applies here automatically.
    /// </summary>
    public static ReportCardDesignerModeOptions ReportCard { get; } = new();

    /// <summary>
    /// Sets every property declared below, including TemplateDesignMissingMessage with the same
    /// text as its default. A property added later but not set here keeps the report card value in
    /// this preset. Its storage names, template extension and export nouns all differ from the
    /// defaults, and all three flags are reversed: no back navigation, a standalone close, and the
    /// certificate built-in template.
    /// </summary>
    public static ReportCardDesignerModeOptions CertificateMaker { get; } = new()
    {
        PageTitle = "Certificate Maker",
        PageSubtitle = "Place dynamic CyreDor text over an uploaded certificate design or saved template.",
        EmptyDesignMessage = "No certificate design uploaded",
        LayoutStatusWithoutDesign = "Upload a certificate design to start placing text.",
        UploadDesignDialogTitle = "Upload Certificate Design",
        UploadDesignFailureMessagePrefix = "Unable to upload the certificate design",
        SaveTemplateDialogTitle = "Save Certificate Template",
        SaveTemplateFilter = "CyreDor certificate templates (*.gsct)|*.gsct|JSON files (*.json)|*.json",
        SaveTemplateFileSuffix = "-certificate-template",
        TemplateFileExtension = ".gsct",
        UploadTemplateDialogTitle = "Upload Certificate Template",
        UploadTemplateFilter = "CyreDor certificate templates (*.gsct;*.json)|*.gsct;*.json|All files (*.*)|*.*",
        InvalidTemplateMessage = "The selected file is not a valid certificate template.",
        TemplateSavedMessage = "Certificate template saved successfully.",
        TemplateUploadedMessage = "Certificate template uploaded successfully.",
        TemplateDesignMissingMessage = "The template was uploaded, but its saved design file could not be found. Upload the design again to restore the background.",
        BuiltInTemplateFailureMessagePrefix = "Unable to load the built-in certificate template",
        SaveLayoutFailureMessagePrefix = "Unable to save the certificate layout",
        MissingEmbeddedDesignMessage = "The uploaded certificate design file could not be found.",
        InvalidEmbeddedDesignMessage = "The embedded certificate design in this template is invalid.",
        EmptyEmbeddedDesignMessage = "The embedded certificate design in this template is empty.",
        ClearFieldsConfirmationMessage = "Please type DELETE to clear the certificate fields.",
        MissingSelectedDesignMessage = "The selected certificate design file could not be found.",
        PageNavigationFailureMessagePrefix = "Unable to switch certificate page",
        DefaultSanitizedFileName = "certificate-design",
        AppDataFolderName = "CertificateMaker",
        LayoutFileName = "certificate-maker-layout.json",
        ExportFolderPrefix = "Certificates",
        ExportDocumentSingular = "certificate",
        ExportDocumentPlural = "certificates",
        IsBackNavigationVisible = false,
        IsStandaloneCloseVisible = true,
        UseCertificateBuiltInTemplate = true
    };

    /// <summary>
    /// These defaults define the report card mode. A preset can override them only through an
    /// object initializer at construction.
    /// </summary>
    public string PageTitle { get; init; } = "Report Card";
    public string PageSubtitle { get; init; } = "Place dynamic CyreDor text over an uploaded design or saved template.";
    public string EmptyDesignMessage { get; init; } = "No design uploaded";
    public string LayoutStatusWithoutDesign { get; init; } = "Upload a report card image to start placing text.";
    public string UploadDesignDialogTitle { get; init; } = "Upload Report Card Design";
    public string UploadDesignFailureMessagePrefix { get; init; } = "Unable to upload the report card design";
    public string SaveTemplateDialogTitle { get; init; } = "Save Report Card Template";
    /// <summary>
    /// Uses the standard file dialog filter format, in which descriptions and patterns alternate
    /// and are separated by '|'. Here that gives two save choices: a template file or plain JSON.
    /// </summary>
    public string SaveTemplateFilter { get; init; } = "CyreDor report card templates (*.gsrct)|*.gsrct|JSON files (*.json)|*.json";
    public string SaveTemplateFileSuffix { get; init; } = "-template";
    /// <summary>
    /// Includes the leading dot and matches the patterns used in both filters.
    /// </summary>
    public string TemplateFileExtension { get; init; } = ".gsrct";
    public string UploadTemplateDialogTitle { get; init; } = "Upload Report Card Template";
    /// <summary>
    /// One entry accepts either extension through patterns joined with ';', followed by an
    /// all-files entry.
    /// </summary>
    public string UploadTemplateFilter { get; init; } = "CyreDor report card templates (*.gsrct;*.json)|*.gsrct;*.json|All files (*.*)|*.*";
    public string InvalidTemplateMessage { get; init; } = "The selected file is not a valid report card template.";
    public string TemplateSavedMessage { get; init; } = "Report card template saved successfully.";
    public string TemplateUploadedMessage { get; init; } = "Report card template uploaded successfully.";
    public string TemplateDesignMissingMessage { get; init; } = "The template was uploaded, but its saved design file could not be found. Upload the design again to restore the background.";
    /// <summary>
    /// Members ending in Prefix have no closing period, unlike the complete messages around them.
    /// </summary>
    public string BuiltInTemplateFailureMessagePrefix { get; init; } = "Unable to load the built-in report card template";
    public string SaveLayoutFailureMessagePrefix { get; init; } = "Unable to save the report card layout";
    public string MissingEmbeddedDesignMessage { get; init; } = "The uploaded report card design file could not be found.";
    public string InvalidEmbeddedDesignMessage { get; init; } = "The embedded report card design in this template is invalid.";
    public string EmptyEmbeddedDesignMessage { get; init; } = "The embedded report card design in this template is empty.";
    /// <summary>
    /// Both modes ask the user to type DELETE; only the document noun differs.
    /// </summary>
    public string ClearFieldsConfirmationMessage { get; init; } = "Please type DELETE to clear the report card fields.";
    public string MissingSelectedDesignMessage { get; init; } = "The selected report card design file could not be found.";
    public string PageNavigationFailureMessagePrefix { get; init; } = "Unable to switch report card page";
    public string DefaultSanitizedFileName { get; init; } = "report-card-design";
    /// <summary>
    /// The folder and layout file names differ from the certificate preset's, so the two modes
    /// never share either name.
    /// </summary>
    public string AppDataFolderName { get; init; } = "ReportCardDesigner";
    public string LayoutFileName { get; init; } = "report-card-designer-layout.json";
    public string ExportFolderPrefix { get; init; } = "Report Cards";
    /// <summary>
    /// Singular and plural nouns are stored as separate values rather than built by adding an s.
    /// </summary>
    public string ExportDocumentSingular { get; init; } = "report card";
    public string ExportDocumentPlural { get; init; } = "report cards";
    /// <summary>
    /// This is the only property that defaults to true; IsStandaloneCloseVisible and
    /// UseCertificateBuiltInTemplate default to false.
    /// </summary>
    public bool IsBackNavigationVisible { get; init; } = true;
    public bool IsStandaloneCloseVisible { get; init; }
    public bool UseCertificateBuiltInTemplate { get; init; }
}
