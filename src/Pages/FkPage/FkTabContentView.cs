using TapPresenza.Components.Grids;
using TapPresenza.Models;
using TapPresenza.Services;

namespace TapPresenza.Pages.FkPage;

/// <summary>
/// Pays out against a passive deadline.
/// </summary>
public sealed class FkTabContentView : ScadenzeGrid
{
    public FkTabContentView(FirmeApiService firmeApiService, UserProfile userProfile)
        : base(FirmaKind.Fk, firmeApiService, userProfile)
    {
    }
}
