/*
 * Builds two tab panels the first time the page appears instead of in the constructor, first one
 * and then the other after short delays. Both panels get the same API service and user profile.
 * When either panel raises InteractionLockChanged, the other tab is disabled while it is locked
 * and enabled again when it is released.
 */
using TapPresenza.Models;
using TapPresenza.Services;
using Telerik.Maui.Controls;

namespace TapPresenza.Pages.SecretTabPage;

public partial class SecretTabPage : ContentPage
{
    private readonly FirmeApiService _firmeApiService;
    private readonly UserProfile _userProfile;
    /// <summary>
    /// Set before the first await, so a later OnAppearing returns early and never rebuilds or
    /// re-subscribes the panels.
    /// </summary>
    private bool _contentLoaded;

    public SecretTabPage(FirmeApiService firmeApiService, UserProfile userProfile)
    {
        InitializeComponent();

        _firmeApiService = firmeApiService;
        _userProfile = userProfile;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_contentLoaded)
            return;

        _contentLoaded = true;

        // Piccolo delay per far terminare la transizione
        // prima di costruire le pagine interne
        await Task.Delay(120);

        LoadCkContent();

        // A second short pause staggers building the second panel after the first.
        await Task.Delay(120);

        LoadFkContent();
    }

    private void LoadCkContent()
    {
        var ckContent = new CkPage.CkTabContentView(_firmeApiService, _userProfile);

        // A true lock disables the other tab, and false re-enables it.
        ckContent.InteractionLockChanged += isLocked =>
        {
            SetTabEnabled(tabItemFk, !isLocked);
        };

        tabItemCk.Content = ckContent;

        // Nasconde solo lo spinner, senza fare Visibility / Opacity animation
        ckActivityIndicator.IsRunning = false;
    }

    private void LoadFkContent()
    {
        var fkContent = new FkPage.FkTabContentView(_firmeApiService, _userProfile);

        fkContent.InteractionLockChanged += isLocked =>
        {
            SetTabEnabled(tabItemCk, !isLocked);
        };

        tabItemFk.Content = fkContent;

        fkActivityIndicator.IsRunning = false;
    }

    private void SetTabEnabled(TabViewItem tabItem, bool isEnabled)
    {
        // Dispatched to the main thread, so the handler works whichever thread raises the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            tabItem.IsEnabled = isEnabled;
        });
    }
}
