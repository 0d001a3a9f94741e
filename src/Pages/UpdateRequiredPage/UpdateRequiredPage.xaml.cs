/*
 * Shows the installed and available versions and opens the stored download address in the system
 * launcher when the button is clicked.
 */
using Microsoft.Maui.ApplicationModel;

namespace TapPresenza.Pages.UpdateRequiredPage;

public partial class UpdateRequiredPage : ContentPage
{
    private readonly string _downloadUrl;

    public UpdateRequiredPage(string currentVersion, string latestVersion, string downloadUrl)
    {
        InitializeComponent();
        // Kept unparsed; the click handler builds the Uri on each press.
        _downloadUrl = downloadUrl;
        lblVersionInfo.Text = $"Versione installata: {currentVersion} — Disponibile: {latestVersion}";
    }

    private async void btDownload_Clicked(object sender, EventArgs e)
    {
        await Launcher.OpenAsync(new Uri(_downloadUrl));
    }
}
