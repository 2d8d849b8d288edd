/*
 * Calls a print broker's agent HTTP API to pair, send heartbeats with the printer list, read
 * routes, submit PDF jobs, and claim, download, complete or fail queued jobs. Each authenticated
 * call goes through SendAsync, which rebuilds the URL from the config, adds credentials and
 * returns the response only after EnsureSuccessAsync accepts it. The caller then owns and disposes
 * that response. One HttpClient with a two-minute timeout serves all calls until Dispose.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuabeVo.Agent;

/// <summary>
/// Route entry from GET routes, bound with the web defaults ReadFromJsonAsync uses, so JSON
/// property names match case-insensitively.
/// </summary>
internal sealed record PrintRoute(
    string RouteId,
    string Name,
    string PrinterId,
    string PrinterName,
    string AgentName,
    string BranchName,
    bool Enabled,
    bool IsOnline);

/// <summary>
/// Error body shape; only "message" is read, and a missing one falls back to the status text.
/// </summary>
internal sealed class ApiError
{
    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

/// <summary>
/// Talks to the print broker over one HttpClient. Every call but pairing authenticates with Basic
/// agentId:secret; a non-success answer throws with the broker's message.
/// </summary>
internal sealed class QuabeVoApiClient : IDisposable
{
    /// <summary>
    /// The timeout covers every call, including PDF uploads and downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public static string NormalizeBaseUrl(string value)
    {
        var url = value.Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("La direccion del servidor debe ser una URL http o https valida.");
        return url;
    }

    /// <summary>
    /// baseUrl is concatenated as given, without NormalizeBaseUrl, and no Authorization header is
    /// sent.
    /// </summary>
    public async Task<PairResult> PairAsync(string baseUrl, string code, string agentName, CancellationToken cancellationToken)
    {
        var request = new PairRequest(code.Trim(), agentName.Trim(), Environment.MachineName, AgentVersion.Current);
        using var response = await _http.PostAsJsonAsync(baseUrl + "/api/agent/pair", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PairResult>(cancellationToken)
            ?? throw new InvalidOperationException("El servidor no devolvio la vinculacion.");
    }

    public async Task HeartbeatAsync(AgentConfig config, string secret, IReadOnlyList<PrinterRegistration> printers, CancellationToken cancellationToken)
    {
        // A null AgentName falls back to the machine name.
        var heartbeat = new HeartbeatRequest(config.AgentName ?? Environment.MachineName, Environment.MachineName, AgentVersion.Current, printers);
        // Nothing in the response is read; SendAsync has already thrown on failure, so it is only
        // disposed.
        using var response = await SendAsync(HttpMethod.Post, config, secret, "heartbeat", JsonContent.Create(heartbeat), cancellationToken);
    }

    public async Task<IReadOnlyList<PrintRoute>> GetRoutesAsync(AgentConfig config, string secret, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, config, secret, "routes", null, cancellationToken);
        // A JSON null body yields an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<List<PrintRoute>>(cancellationToken) ?? [];
    }

    public async Task SubmitAsync(AgentConfig config, string secret, OutboundPrintJob job, byte[] pdf, CancellationToken cancellationToken)
    {
        // The PDF goes as a "file" part named JobId.pdf beside a JSON "metadata" part.
        var file = new ByteArrayContent(pdf);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // Disposing the multipart content also disposes its parts, including the file content.
        using var content = new MultipartFormDataContent
        {
            { JsonContent.Create(job), "metadata" },
            { file, "file", job.JobId + ".pdf" }
        };
        using var response = await SendAsync(HttpMethod.Post, config, secret, "jobs", content, cancellationToken);
    }

    /// <summary>
    /// Returns null when the broker answers 204: no job is waiting.
    /// </summary>
    public async Task<ClaimedJob?> ClaimAsync(AgentConfig config, string secret, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, config, secret, "jobs/claim", null, cancellationToken);
        // 204 counts as success in EnsureSuccessAsync, so it reaches this check instead of
        // throwing.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await response.Content.ReadFromJsonAsync<ClaimedJob>(cancellationToken);
    }

    public async Task<byte[]> DownloadAsync(AgentConfig config, string secret, string jobId, CancellationToken cancellationToken)
    {
        // Escaping keeps a jobId containing "/" or "?" inside one path segment.
        using var response = await SendAsync(HttpMethod.Get, config, secret, $"jobs/{Uri.EscapeDataString(jobId)}/pdf", null, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task CompleteAsync(AgentConfig config, string secret, string jobId, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, config, secret, $"jobs/{Uri.EscapeDataString(jobId)}/complete", null, cancellationToken);
    }

    public async Task FailAsync(AgentConfig config, string secret, string jobId, string error, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, config, secret, $"jobs/{Uri.EscapeDataString(jobId)}/fail",
            JsonContent.Create(new FailureRequest(error)), cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, AgentConfig config, string secret, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        // The base URL is validated on every request, so a bad ApiBaseUrl throws before any
        // network call.
        using var request = new HttpRequestMessage(method, NormalizeBaseUrl(config.ApiBaseUrl) + "/api/agent/" + path) { Content = content };
        // Credentials are "agentId:secret" encoded as UTF-8, then Base64.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(config.AgentId + ":" + secret)));
        var response = await _http.SendAsync(request, cancellationToken);
        try
        {
            await EnsureSuccessAsync(response, cancellationToken);
        }
        catch
        {
            // A failed response is disposed here because the caller never receives it; on success,
            // ownership passes to the caller's using.
            response.Dispose();
            throw;
        }
        return response;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        ApiError? error = null;
        // Unparsable bodies are ignored so the status-based message is used, e.g. "El servidor
        // respondio 404 (Not Found)."
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        throw new InvalidOperationException(error?.Message
            ?? $"El servidor respondio {(int)response.StatusCode} ({response.ReasonPhrase}).");
    }

    /// <summary>
    /// After disposal, every further call on this client fails.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
