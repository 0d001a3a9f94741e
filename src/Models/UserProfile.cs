/*
 * A user's id, which ScadenzeGrid sends with each payment, a name and two flags.
 */
namespace TapPresenza.Models;

public sealed class UserProfile
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool FlagCk { get; set; }

    public bool FlagFk { get; set; }
}
