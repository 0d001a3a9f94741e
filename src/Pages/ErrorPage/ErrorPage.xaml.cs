/*
 * A page that only shows the message given at construction.
 */
namespace TapPresenza.Pages.ErrorPage;

public partial class ErrorPage : ContentPage
{
    public ErrorPage(string message)
    {
        InitializeComponent();
        lblErrorMessage.Text = message;
    }
}
