// Stands in for the print broker, which these machines cannot have. It does the broker's work in
// memory: pairing codes and routes come from the settings file (--settings, else broker.json
// beside the program, read again on each request), and each step is logged to the console.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var settingsPath = builder.Configuration["settings"] ?? Path.Combine(AppContext.BaseDirectory, "broker.json");
var app = builder.Build();
var log = app.Logger;
var gate = new object();
var agents = new Dictionary<string, Agent>();
var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
var jobs = new List<Job>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

Settings LoadSettings() => JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), json)!;

// The agent whose last heartbeat lists the route's printer, the most recently heard first.
Agent? Owner(RouteSettings route) =>
    agents.Values.Where(agent => agent.Printers.Contains(route.PrinterName, StringComparer.OrdinalIgnoreCase))
        .OrderByDescending(agent => agent.LastSeen).FirstOrDefault();

Agent? Authenticate(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
    string[] parts;
    try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2); }
    catch (FormatException) { return null; }
    return parts.Length == 2 && agents.TryGetValue(parts[0], out var agent) &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(agent.Secret), Encoding.UTF8.GetBytes(parts[1]))
        ? agent : null;
}

IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

IResult WithAgent(HttpRequest request, Func<Agent, IResult> action)
{
    lock (gate)
    {
        var agent = Authenticate(request);
        if (agent is null) return Error(401, "Credenciales del agente no validas.");
        agent.LastSeen = DateTimeOffset.UtcNow;
        return action(agent);
    }
}

app.MapPost("/api/agent/pair", (PairRequest pair) =>
{
    lock (gate)
    {
        var settings = LoadSettings();
        if (!settings.PairingCodes.Contains(pair.Code, StringComparer.OrdinalIgnoreCase) || !usedCodes.Add(pair.Code))
        {
            log.LogWarning("Vinculacion rechazada: codigo {Code}.", pair.Code);
            return Error(400, "El codigo de vinculacion no existe o ya fue usado.");
        }
        var agent = new Agent(Guid.NewGuid().ToString("N"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))
        {
            Name = pair.AgentName ?? pair.MachineName ?? "",
        };
        agents[agent.Id] = agent;
        log.LogInformation("Agente {Name} ({Machine}, version {Version}) vinculado como {Id}.", agent.Name, pair.MachineName, pair.Version, agent.Id);
        return Results.Ok(new { agentId = agent.Id, secret = agent.Secret, settings.TenantKey, settings.BranchId, settings.BranchName });
    }
});

app.MapPost("/api/agent/heartbeat", (HttpRequest request, Heartbeat heartbeat) => WithAgent(request, agent =>
{
    agent.Name = heartbeat.AgentName;
    agent.Printers = heartbeat.Printers.Select(printer => printer.WindowsName).ToList();
    log.LogInformation("Latido de {Name}: {Printers}.", agent.Name,
        string.Join(", ", heartbeat.Printers.Select(printer => printer.IsDefault ? printer.WindowsName + " (predeterminada)" : printer.WindowsName)));
    return Results.NoContent();
}));

app.MapGet("/api/agent/routes", (HttpRequest request) => WithAgent(request, agent =>
{
    var routes = LoadSettings().Routes.Select(route =>
    {
        var owner = Owner(route);
        return new
        {
            route.RouteId,
            route.Name,
            printerId = owner is null ? "" : $"{owner.Id}:{route.PrinterName}",
            route.PrinterName,
            agentName = owner?.Name ?? "",
            route.BranchName,
            route.Enabled,
            isOnline = owner is not null && DateTimeOffset.UtcNow - owner.LastSeen < TimeSpan.FromSeconds(90),
        };
    }).ToList();
    log.LogInformation("Rutas enviadas a {Name}: {Count}.", agent.Name, routes.Count);
    return Results.Ok(routes);
}));

app.MapPost("/api/agent/jobs", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var metadata = JsonSerializer.Deserialize<OutboundJob>(form["metadata"].ToString(), json);
    var file = form.Files.GetFile("file");
    if (metadata is null || file is null) return Error(400, "Faltan los datos o el archivo del trabajo.");
    using var memory = new MemoryStream();
    await file.CopyToAsync(memory);
    return WithAgent(request, agent =>
    {
        var route = LoadSettings().Routes.FirstOrDefault(route => route.RouteId.Equals(metadata.RouteId, StringComparison.OrdinalIgnoreCase));
        if (route is null) return Error(404, $"La ruta {metadata.RouteId} no existe.");
        if (jobs.All(job => job.JobId != metadata.JobId))
            jobs.Add(new Job(metadata.JobId, route.RouteId, metadata.Title, Math.Max(1, metadata.Copies), memory.ToArray()));
        log.LogInformation("Trabajo {JobId} '{Title}' recibido de {Name} para la ruta {Route}: {Bytes} bytes, {Copies} copia(s).",
            metadata.JobId, metadata.Title, agent.Name, route.Name, memory.Length, metadata.Copies);
        return Results.Accepted();
    });
});

// Hands the oldest waiting job to the agent that owns its route's printer; a job claimed two
// minutes ago and not settled is handed out again.
app.MapPost("/api/agent/jobs/claim", (HttpRequest request) => WithAgent(request, agent =>
{
    var routes = LoadSettings().Routes;
    foreach (var job in jobs.Where(job => job.State == "pendiente" ||
        (job.State == "reclamado" && DateTimeOffset.UtcNow - job.ClaimedAt > TimeSpan.FromMinutes(2))))
    {
        var route = routes.FirstOrDefault(route => route.RouteId == job.RouteId);
        if (route is null || Owner(route) != agent) continue;
        job.State = "reclamado";
        job.ClaimedBy = agent.Id;
        job.ClaimedAt = DateTimeOffset.UtcNow;
        job.Attempt++;
        log.LogInformation("Trabajo {JobId} entregado a {Name} para {Printer} (intento {Attempt}).", job.JobId, agent.Name, route.PrinterName, job.Attempt);
        return Results.Ok(new
        {
            job.JobId,
            printerId = $"{agent.Id}:{route.PrinterName}",
            windowsName = route.PrinterName,
            job.Title,
            fileName = job.JobId + ".pdf",
            pdfSha256 = Convert.ToHexString(SHA256.HashData(job.Pdf)),
            job.Copies,
            paperWidthMm = (int?)null,
            job.Attempt,
        });
    }
    return Results.NoContent();
}));

IResult WithClaimedJob(HttpRequest request, string jobId, Func<Agent, Job, IResult> action) => WithAgent(request, agent =>
{
    var job = jobs.FirstOrDefault(job => job.JobId == jobId && job.ClaimedBy == agent.Id);
    return job is null ? Error(404, $"El trabajo {jobId} no existe para este agente.") : action(agent, job);
});

app.MapGet("/api/agent/jobs/{jobId}/pdf", (HttpRequest request, string jobId) => WithClaimedJob(request, jobId, (agent, job) =>
{
    log.LogInformation("PDF del trabajo {JobId} descargado por {Name}.", jobId, agent.Name);
    return Results.Bytes(job.Pdf, "application/pdf");
}));

app.MapPost("/api/agent/jobs/{jobId}/complete", (HttpRequest request, string jobId) => WithClaimedJob(request, jobId, (agent, job) =>
{
    job.State = "impreso";
    log.LogInformation("Trabajo {JobId} impreso por {Name}.", jobId, agent.Name);
    return Results.NoContent();
}));

app.MapPost("/api/agent/jobs/{jobId}/fail", (HttpRequest request, string jobId, Failure failure) => WithClaimedJob(request, jobId, (agent, job) =>
{
    job.State = "fallido";
    log.LogWarning("Trabajo {JobId} fallido en {Name}: {Error}", jobId, agent.Name, failure.Error);
    return Results.NoContent();
}));

app.Run();

internal sealed record Settings(string TenantKey, int? BranchId, string? BranchName, List<string> PairingCodes, List<RouteSettings> Routes);
internal sealed record RouteSettings(string RouteId, string Name, string PrinterName, string? BranchName, bool Enabled);
internal sealed record PairRequest(string Code, string? AgentName, string? MachineName, string? Version);
internal sealed record Printer(string WindowsName, bool IsDefault);
internal sealed record Heartbeat(string AgentName, string MachineName, string Version, List<Printer> Printers);
internal sealed record OutboundJob(string JobId, string Title, int Copies, string? PrinterId, string RouteId);
internal sealed record Failure(string Error);

internal sealed class Agent(string id, string secret)
{
    public string Id { get; } = id;
    public string Secret { get; } = secret;
    public string Name { get; set; } = "";
    public List<string> Printers { get; set; } = [];
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed class Job(string jobId, string routeId, string title, int copies, byte[] pdf)
{
    public string JobId { get; } = jobId;
    public string RouteId { get; } = routeId;
    public string Title { get; } = title;
    public int Copies { get; } = copies;
    public byte[] Pdf { get; } = pdf;
    public string State { get; set; } = "pendiente";
    public string? ClaimedBy { get; set; }
    public DateTimeOffset ClaimedAt { get; set; }
    public int Attempt { get; set; }
}
