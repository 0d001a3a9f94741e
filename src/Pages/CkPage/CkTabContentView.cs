using TapPresenza.Components.Grids;
using TapPresenza.Models;
using TapPresenza.Services;

namespace TapPresenza.Pages.CkPage;

/// <summary>
/// Collects cash against an active deadline.
/// </summary>
public sealed class CkTabContentView : ScadenzeGrid
{
    public CkTabContentView(FirmeApiService firmeApiService, UserProfile userProfile)
        : base(FirmaKind.Ck, firmeApiService, userProfile)
    {
    }
}
