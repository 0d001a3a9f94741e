/*
 * A MAUI page whose constructor only builds its XAML-declared interface.
 */
using Microsoft.Maui.Controls;

namespace TapPresenza.Pages.LoadingPage
{
    public partial class LoadingPage : ContentPage
    {
        public LoadingPage()
        {
            // Creates the XAML elements, so it must run before any code uses them.
            InitializeComponent();
        }
    }
}
