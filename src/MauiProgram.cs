using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using TapPresenza.Services;
using Telerik.Maui.Controls.Compatibility;

#if ANDROID
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
#endif

namespace TapPresenza
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var culture = CultureInfo.GetCultureInfo("it-IT");
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            var builder = MauiApp.CreateBuilder();
            builder.UseTelerik();
            builder
                .UseMauiApp<App>()
                .ConfigureMauiHandlers(handlers =>
                {
#if ANDROID
                    EntryHandler.Mapper.AppendToMapping("NoUnderline", (handler, view) =>
                    {
                        if (view is Microsoft.Maui.Controls.Entry entry && entry.ClassId == "NoUnderline")
                        {
                            handler.PlatformView.Background = null;
                            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
                        }
                    });
#endif
                })
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Dependency Injection
            builder.Services.AddSingleton<AuthService>();
            builder.Services.AddSingleton<HttpClient>(provider =>
            {
                var authService = provider.GetRequiredService<AuthService>();
                return new HttpClient(new AuthenticatedHttpHandler(authService)
                {
                    InnerHandler = new HttpClientHandler()
                });
            });
            builder.Services.AddSingleton<TapPresenzaApiClient>();
            builder.Services.AddSingleton<FirmeApiService>();
            builder.Services.AddSingleton<TapPresenzeApiService>();
            builder.Services.AddSingleton<VersionCheckService>();

            // Pages
            builder.Services.AddTransient<TapPresenza.Pages.LoginPage.LoginPage>();
            builder.Services.AddTransient<TapPresenza.Pages.LoadingPage.LoadingPage>();
            builder.Services.AddTransient<TapPresenza.Pages.PresenzaPage.PresenzaPage>();
            builder.Services.AddTransient<TapPresenza.Pages.CkPage.CkPage>();

#if ANDROID
            builder.Logging.AddProvider(new TapPresenza.Platforms.Android.AndroidLoggerProvider());
#endif

            return builder.Build();
        }
    }
}
