/*
 * Lets the user retry after losing connectivity: the retry handler hides the button, shows a
 * spinner, requires Internet network access, and only then hands routing back to the app's
 * CheckAndRouteAsync.
 */
namespace TapPresenza.Pages.OfflinePage;

public partial class OfflinePage : ContentPage
{
    public OfflinePage()
    {
        InitializeComponent();
        lblOfflineStatus.Text = "Controlla la connessione e riprova.";
    }

    private async void btRetry_Clicked(object sender, EventArgs e)
    {
        SetCheckingState(true, "Verifica connessione...");

        try
        {
            var networkAccess = Connectivity.Current.NetworkAccess;
            if (networkAccess != NetworkAccess.Internet)
            {
                lblOfflineStatus.Text = "Connessione ancora assente.";
                return;
            }

            lblOfflineStatus.Text = "Connessione disponibile. Verifica sessione...";

            // Rivaluta stato e torna nella schermata corretta
            if (Application.Current is App app)
                await app.CheckAndRouteAsync();
        }
        finally
        {
            // Passing the label's current text keeps the last status set in the try block,
            // including the "still absent" message after the early return.
            SetCheckingState(false, lblOfflineStatus.Text);
        }
    }

    private void SetCheckingState(bool isChecking, string status)
    {
        btRetry.IsVisible = !isChecking;
        activityIndicator.IsRunning = isChecking;
        activityIndicator.IsVisible = isChecking;
        lblOfflineStatus.Text = status;
    }
}
