namespace TapPresenza.Models;

/// <summary>
/// Ck collects cash against an active deadline, Fk pays out against a passive one.
/// </summary>
public enum FirmaKind
{
    Ck,
    Fk
}
