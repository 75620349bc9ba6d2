using System.Windows;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// Hosts the layout designer in certificate mode: dynamic CyreDor text over an uploaded
/// certificate design or saved template, exported as one PDF per learner of the advisory class
/// eligible for the chosen term.
/// </summary>
public partial class CertificateMakerWindow : Window
{
    public CertificateMakerWindow(ToolsViewModel? tools, ProfileViewModel? profile)
    {
        InitializeComponent();
        var designer = tools?.GetCertificateDesigner();
        if (designer is not null && profile is not null)
            designer.AttachProfile(profile);
        designer?.Refresh();
        DataContext = designer;
    }
}
