// Stands in for the company API's database: the shape of data.json, which the stand-in loads at
// start and keeps in memory.
namespace ApiServer;

public sealed class ApiData
{
    public VersionInfo? LatestVersion { get; set; }

    public List<Operatore> Operators { get; set; } = new();

    public List<Scadenza> Scadenze { get; set; } = new();

    public List<Pagamento> Pagamenti { get; set; } = new();
}

public sealed class VersionInfo
{
    public string Versione { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;
}

public sealed class Operatore
{
    public int IdOperatore { get; set; }

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public int IdServizioSoftware { get; set; }

    public int FlagCk { get; set; }

    public int FlagFk { get; set; }

    public List<Turno> Turni { get; set; } = new();
}

/// <summary>
/// One clock-in and, once the operator clocks out, its clock-out.
/// </summary>
public sealed class Turno
{
    public DateTime ClockIn { get; set; }

    public decimal ClockInLatitude { get; set; }

    public decimal ClockInLongitude { get; set; }

    public DateTime? ClockOut { get; set; }

    public decimal? ClockOutLatitude { get; set; }

    public decimal? ClockOutLongitude { get; set; }
}

public sealed class Scadenza
{
    public int IdScadenzaPrevisionale { get; set; }

    public decimal ImportoScadenzaPrevisionale { get; set; }

    public decimal ImportoPagatoPrevisionale { get; set; }

    public string RagioneSociale1 { get; set; } = string.Empty;

    public string CausaleScadenzaPrevisionale { get; set; } = string.Empty;

    public DateTime? DataScadenzaPrevisionale { get; set; }

    /// <summary>
    /// 0 for an active deadline (cash to collect), 1 for a passive one (cash to pay out).
    /// </summary>
    public short FlagAttivaPassiva { get; set; }
}

public sealed class Pagamento
{
    public int IdPagamentoSp { get; set; }

    public int IdScadenzaPrevisionale { get; set; }

    public int IdOperatore { get; set; }

    public int IdTipologiaPagamento { get; set; }

    public decimal ImportoPagamentoSp { get; set; }

    public int FlagPagamentoIncassoSp { get; set; }

    public int FlagK { get; set; }

    public string? FirmaFile { get; set; }

    public DateTime Data { get; set; }
}
