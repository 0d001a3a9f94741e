// Stands in for the company API's rules: sessions, clock records and payments over the data that
// data.json gives.
using System.Globalization;
using System.Security.Cryptography;

namespace ApiServer;

public sealed class ApiStore
{
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");
    private readonly object _lock = new();
    private readonly TimeSpan _accessTokenLifetime;
    private readonly Dictionary<string, (int IdOperatore, DateTime ExpiresUtc)> _accessTokens = new();
    private readonly Dictionary<string, int> _refreshTokens = new();

    public ApiStore(ApiData data, TimeSpan accessTokenLifetime)
    {
        Data = data;
        _accessTokenLifetime = accessTokenLifetime;
    }

    public ApiData Data { get; }

    public object? Login(string? username, string? password)
    {
        lock (_lock)
        {
            var operatore = Data.Operators.FirstOrDefault(o =>
                string.Equals(o.Username, username, StringComparison.OrdinalIgnoreCase) && o.Password == password);
            return operatore is null ? null : IssueTokens(operatore);
        }
    }

    /// <summary>
    /// A refresh token works once: it is replaced by the new pair.
    /// </summary>
    public object? Refresh(string? refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken is null || !_refreshTokens.Remove(refreshToken, out var idOperatore))
                return null;

            return IssueTokens(Data.Operators.Single(o => o.IdOperatore == idOperatore));
        }
    }

    public bool Logout(string? refreshToken)
    {
        lock (_lock)
        {
            return refreshToken is not null && _refreshTokens.Remove(refreshToken);
        }
    }

    public int? Authenticate(string? accessToken)
    {
        lock (_lock)
        {
            return accessToken is not null && _accessTokens.TryGetValue(accessToken, out var session) &&
                   session.ExpiresUtc > DateTime.UtcNow
                ? session.IdOperatore
                : null;
        }
    }

    public object? GetStatus(int idOperatore)
    {
        lock (_lock)
        {
            var operatore = Data.Operators.FirstOrDefault(o => o.IdOperatore == idOperatore);
            if (operatore is null)
                return null;

            var today = DateTime.Today;
            var notClosed = operatore.Turni
                .Where(t => t.ClockOut is null && t.ClockIn.Date < today)
                .Select(t => t.ClockIn.Date)
                .Distinct()
                .ToList();

            return new
            {
                isClockedIn = OpenTurnoToday(operatore) is not null,
                latestClockInDateTime = operatore.Turni.Max(t => (DateTime?)t.ClockIn),
                latestClockOutDateTime = operatore.Turni.Max(t => t.ClockOut),
                hasClockInNotClosed = notClosed.Count > 0,
                clockInNotClosedDates = notClosed
            };
        }
    }

    /// <summary>
    /// Returns the error message for the operator, or null once the clock record is kept.
    /// </summary>
    public string? Clock(int idOperatore, bool clockIn, decimal latitude, decimal longitude)
    {
        lock (_lock)
        {
            var operatore = Data.Operators.FirstOrDefault(o => o.IdOperatore == idOperatore);
            if (operatore is null)
                return "Operatore sconosciuto.";

            var open = OpenTurnoToday(operatore);
            if (clockIn)
            {
                if (open is not null)
                    return "Inizio lavoro gia registrato oggi.";

                operatore.Turni.Add(new Turno { ClockIn = DateTime.Now, ClockInLatitude = latitude, ClockInLongitude = longitude });
                return null;
            }

            if (open is null)
                return "Nessun inizio lavoro aperto oggi.";

            open.ClockOut = DateTime.Now;
            open.ClockOutLatitude = latitude;
            open.ClockOutLongitude = longitude;
            return null;
        }
    }

    public List<Scadenza> SearchScadenze(string? filter, short flagAttivaPassiva)
    {
        lock (_lock)
        {
            return Data.Scadenze
                .Where(s => s.FlagAttivaPassiva == flagAttivaPassiva &&
                            s.RagioneSociale1.Contains(filter ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.RagioneSociale1, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Adds the payment to its deadline and keeps it; the signature, when given, is written into
    /// signatureFolder. Returns null for an unknown deadline or an amount not above zero.
    /// </summary>
    public Pagamento? AddPagamento(Pagamento pagamento, byte[]? firma, string signatureFolder)
    {
        lock (_lock)
        {
            var scadenza = Data.Scadenze.FirstOrDefault(s => s.IdScadenzaPrevisionale == pagamento.IdScadenzaPrevisionale);
            if (scadenza is null || pagamento.ImportoPagamentoSp <= 0)
                return null;

            pagamento.IdPagamentoSp = Data.Pagamenti.Select(p => p.IdPagamentoSp).DefaultIfEmpty().Max() + 1;
            pagamento.Data = DateTime.Now;
            if (firma is not null)
            {
                Directory.CreateDirectory(signatureFolder);
                pagamento.FirmaFile = Path.Combine(signatureFolder, $"firma-{pagamento.IdPagamentoSp}.png");
                File.WriteAllBytes(pagamento.FirmaFile, firma);
            }

            scadenza.ImportoPagatoPrevisionale += pagamento.ImportoPagamentoSp;
            Data.Pagamenti.Add(pagamento);
            return pagamento;
        }
    }

    public string DescribePagamento(Pagamento pagamento)
    {
        lock (_lock)
        {
            var scadenza = Data.Scadenze.Single(s => s.IdScadenzaPrevisionale == pagamento.IdScadenzaPrevisionale);
            var tipo = pagamento.FlagPagamentoIncassoSp == 1 ? "Incasso" : "Pagamento";
            var residuo = scadenza.ImportoScadenzaPrevisionale - scadenza.ImportoPagatoPrevisionale;
            return string.Format(ItalianCulture, "{0} di {1:N2} € registrato per {2}. Residuo {3:N2} €.",
                tipo, pagamento.ImportoPagamentoSp, scadenza.RagioneSociale1, residuo);
        }
    }

    private static Turno? OpenTurnoToday(Operatore operatore) =>
        operatore.Turni.LastOrDefault(t => t.ClockOut is null && t.ClockIn.Date == DateTime.Today);

    private object IssueTokens(Operatore operatore)
    {
        var accessToken = NewToken();
        var refreshToken = NewToken();
        var expiration = DateTime.UtcNow + _accessTokenLifetime;
        _accessTokens[accessToken] = (operatore.IdOperatore, expiration);
        _refreshTokens[refreshToken] = operatore.IdOperatore;

        return new
        {
            accessToken,
            refreshToken,
            expiration,
            username = operatore.Username,
            idOperatore = operatore.IdOperatore,
            idServizioSoftware = operatore.IdServizioSoftware,
            flagCk = operatore.FlagCk,
            flagFk = operatore.FlagFk
        };
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
}
