// Stands in for the company API that the app calls: the routes, the bearer check and one printed
// line per request.

namespace ApiServer;

public static class ApiServerApp
{
    /// <summary>
    /// Settings: DataFile (default data.json beside the program), AccessTokenSeconds (default 3600),
    /// LatestVersion (overrides the data file's; empty makes the version call fail) and
    /// SignatureFolder (where signatures are written).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        var config = builder.Configuration;
        var dataFile = config["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = System.Text.Json.JsonSerializer.Deserialize<ApiData>(File.ReadAllText(dataFile), System.Text.Json.JsonSerializerOptions.Web)!;
        var store = new ApiStore(data, TimeSpan.FromSeconds(config.GetValue("AccessTokenSeconds", 3600)));
        var signatureFolder = config["SignatureFolder"] ?? Path.Combine(Path.GetTempPath(), "tappresenza-firme");
        builder.Services.AddSingleton(store);

        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            await next();
            var detail = context.Items.TryGetValue("detail", out var value) ? " " + value : string.Empty;
            Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode}{detail}");
        });

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (!path.StartsWithSegments("/api/Auth", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWithSegments("/api/VersioneAppPresenza", StringComparison.OrdinalIgnoreCase))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
                if (store.Authenticate(token) is null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }

            await next();
        });

        app.MapPost("/api/Auth/login", (LoginRequest request) =>
            store.Login(request.Username, request.Password) is { } session ? Results.Ok(session) : Results.Unauthorized());

        app.MapPost("/api/Auth/refresh", (RefreshRequest request) =>
            store.Refresh(request.RefreshToken) is { } session ? Results.Ok(session) : Results.Unauthorized());

        app.MapPost("/api/Auth/logout", (RefreshRequest request) =>
            store.Logout(request.RefreshToken) ? Results.Ok(new { }) : Results.Unauthorized());

        app.MapGet("/api/VersioneAppPresenza/latest", () =>
        {
            var versione = config["LatestVersion"] ?? data.LatestVersion?.Versione;
            return string.IsNullOrEmpty(versione)
                ? Results.NotFound()
                : Results.Ok(new { versione, downloadUrl = data.LatestVersion?.DownloadUrl ?? string.Empty });
        });

        app.MapGet("/api/TapPresenze/status", (int idOperatore) =>
            store.GetStatus(idOperatore) is { } status ? Results.Ok(status) : Results.NotFound());

        app.MapPost("/api/TapPresenze/clock-in", (ClockRequest request) => Clock(store, request, clockIn: true));
        app.MapPost("/api/TapPresenze/clock-out", (ClockRequest request) => Clock(store, request, clockIn: false));

        app.MapGet("/api/VRicercaScadenzePrevisionali/RagioneSociale1LikeORDER",
            (string? filter, short flagAttivaPassiva) => store.SearchScadenze(filter, flagAttivaPassiva));

        app.MapPost("/api/TabPagamentiSp", (PagamentoRequest request, HttpContext context) =>
        {
            var firma = request.FirmaImgSp is null ? null : Convert.FromBase64String(request.FirmaImgSp);
            context.Items["detail"] =
                $"scadenza={request.IdScadenzaPrevisionale} importo={request.ImportoPagamentoSp} " +
                $"flagPagamentoIncassoSp={request.FlagPagamentoIncassoSp} flagK={request.FlagK} firma={firma?.Length ?? 0} byte";

            var pagamento = store.AddPagamento(new Pagamento
            {
                IdScadenzaPrevisionale = request.IdScadenzaPrevisionale,
                IdOperatore = request.IdOperatore,
                IdTipologiaPagamento = request.IdTipologiaPagamento,
                ImportoPagamentoSp = request.ImportoPagamentoSp,
                FlagPagamentoIncassoSp = request.FlagPagamentoIncassoSp,
                FlagK = request.FlagK
            }, firma, signatureFolder);

            return pagamento is null
                ? Results.Text("Scadenza sconosciuta o importo non valido.", statusCode: StatusCodes.Status400BadRequest)
                : Results.Ok(new { idPagamentoSp = pagamento.IdPagamentoSp, notePagamentoSp = store.DescribePagamento(pagamento) });
        });

        return app;
    }

    private static IResult Clock(ApiStore store, ClockRequest request, bool clockIn)
    {
        var error = store.Clock(request.IdOperatore, clockIn, request.Latitude, request.Longitude);
        return error is null
            ? Results.Ok(new { idOperatore = request.IdOperatore, registrato = DateTime.Now })
            : Results.Text(error, statusCode: StatusCodes.Status400BadRequest);
    }

    private sealed record LoginRequest(string? Username, string? Password);

    private sealed record RefreshRequest(string? RefreshToken);

    private sealed record ClockRequest(int IdOperatore, decimal Latitude, decimal Longitude);

    private sealed record PagamentoRequest(
        int IdScadenzaPrevisionale,
        int IdOperatore,
        int IdTipologiaPagamento,
        decimal ImportoPagamentoSp,
        int FlagPagamentoIncassoSp,
        int FlagK,
        string? FirmaImgSp);
}
