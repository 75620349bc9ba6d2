using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// Prints one certificate page for each chosen learner of the advisory class, from the built-in
/// layout: title, learner, award line, term and general average, school year and signatories.
/// </summary>
public partial class CertificateMakerWindow : Window
{
    private readonly ToolsViewModel? tools;
    private readonly ProfileViewModel? profile;

    public CertificateMakerWindow(ToolsViewModel? tools, ProfileViewModel? profile)
    {
        InitializeComponent();
        this.tools = tools;
        this.profile = profile;
        ClassNameText.Text = tools?.GetCertificateAdvisoryClassName() ?? "Advisory Class";
        TermComboBox.ItemsSource = new[] { "Term 1", "Term 2", "Term 3" };
        TermComboBox.SelectedIndex = 0;
    }

    private int SelectedTermNumber => TermComboBox.SelectedIndex + 1;

    private void OnTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var learners = tools?.GetCertificateEligibleLearners(SelectedTermNumber) ?? [];
        LearnerList.ItemsSource = learners;
        LearnerList.SelectAll();
        StatusText.Text = learners.Count == 0 ? "No learners with grades for this term." : $"{learners.Count} learner(s)";
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        var chosen = LearnerList.SelectedItems.OfType<CertificateEligibleLearner>().ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = "Select at least one learner.";
            return;
        }

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        // Landscape page from the printer's printable area, one page per learner.
        var width = Math.Max(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var height = Math.Min(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(width, height);
        foreach (var learner in chosen)
        {
            var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            var content = BuildCertificate(learner);
            content.Width = width;
            content.Height = height;
            page.Children.Add(content);
            document.Pages.Add(new PageContent { Child = page });
        }

        dialog.PrintDocument(document.DocumentPaginator, "Certificates");
        StatusText.Text = $"Sent {chosen.Count} certificate(s) to the printer.";
    }

    private FrameworkElement BuildCertificate(CertificateEligibleLearner learner)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(48) };
        void Line(string text, double size, FontWeight weight, double top = 8) =>
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0)
            });

        Line(profile?.SchoolName ?? string.Empty, 18, FontWeights.SemiBold, 0);
        Line(CertificateTitleBox.Text.Trim(), 40, FontWeights.Bold, 24);
        Line("is awarded to", 16, FontWeights.Normal, 16);
        Line(learner.Name, 34, FontWeights.Bold, 12);
        Line(AwardTextBox.Text.Trim(), 16, FontWeights.Normal, 12);
        Line($"Term {SelectedTermNumber} general average: {learner.GeneralAverage:F2}", 16, FontWeights.Normal);
        Line(string.IsNullOrWhiteSpace(profile?.SchoolYear) ? string.Empty : $"School Year {profile!.SchoolYear}", 14, FontWeights.Normal);

        var signatories = new Grid { Margin = new Thickness(0, 56, 0, 0) };
        signatories.ColumnDefinitions.Add(new ColumnDefinition());
        signatories.ColumnDefinitions.Add(new ColumnDefinition());
        AddSignatory(signatories, 0, $"{profile?.FirstName} {profile?.MiddleInitial} {profile?.LastName}".Trim(), "Class Adviser");
        AddSignatory(signatories, 1, profile?.SchoolPrincipalName ?? string.Empty, "School Head");
        panel.Children.Add(signatories);

        return new Border { BorderBrush = Brushes.DarkGoldenrod, BorderThickness = new Thickness(6), Margin = new Thickness(24), Child = panel };
    }

    private static void AddSignatory(Grid grid, int column, string name, string role)
    {
        var signatory = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        signatory.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
        signatory.Children.Add(new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 1, 0, 0), Width = 220 });
        signatory.Children.Add(new TextBlock { Text = role, FontSize = 14, TextAlignment = TextAlignment.Center });
        Grid.SetColumn(signatory, column);
        grid.Children.Add(signatory);
    }
}
