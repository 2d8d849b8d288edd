/*
 * Publishes each enabled, online print route as an IPP printer over mDNS and serves IPP on one
 * fixed port through an HttpListener, turning each accepted PDF or Apple Raster print job into a
 * PDF sent through the API client. UpdateRoutes fills a shared route table and rebuilds the
 * advertised service profiles. Start launches an accept loop that hands every request to its own
 * handler. Handlers find their route by the last segment of the URL path, which matches the "rp"
 * path advertised for that route. Dispose withdraws the advertisements, closes the listener and
 * disposes the API client passed to the constructor.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;

namespace QuabeVo.Agent;

/// <summary>
/// Publica rutas de impresión como impresoras AirPrint/IPP sin requerir impresoras físicas
/// instaladas en Windows. PDF y Apple Raster se convierten en trabajos normales del broker.
/// </summary>
internal sealed class AirPrintBridge : IDisposable
{
    /// <summary>
    /// The same port is used in the listener prefix, in every advertised profile, in the
    /// printer-uri returned to clients and in the admin URL, so all of them agree.
    /// </summary>
    private const int Port = 8631;
    /// <summary>
    /// Caps the request body, both from the declared Content-Length and while bytes are read, so a
    /// body that hides its length is still stopped at 100 MB.
    /// </summary>
    private const int MaxDocumentBytes = 100 * 1024 * 1024;
    private readonly QuabeVoApiClient _api;
    private readonly ILogger _logger;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Serializes rebuilding and withdrawing advertisements between UpdateRoutes and Dispose, so a
    /// profile is never advertised on a discovery service that is being disposed.
    /// </summary>
    private readonly object _advertisingLock = new();
    /// <summary>
    /// Keyed case-insensitively, so a request path "/ipp/ABC" finds route "abc". Handler threads
    /// read it while UpdateRoutes writes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, RouteTarget> _routes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ServiceProfile> _profiles = [];
    private ServiceDiscovery? _discovery;
    private Task? _listenerTask;
    /// <summary>
    /// Ordered snapshot of the advertised routes; an unchanged signature skips re-advertising.
    /// </summary>
    private string _routeSignature = "";
    /// <summary>
    /// Written by failing handlers and read by the status page, both through Volatile, because
    /// handlers run concurrently.
    /// </summary>
    private string _lastError = "ninguno";

    public AirPrintBridge(QuabeVoApiClient api, ILogger logger)
    {
        _api = api;
        _logger = logger;
        // The "+" wildcard makes the listener answer on every host name and address for this port.
        _listener.Prefixes.Add($"http://+:{Port}/");
    }

    public void Start(CancellationToken cancellationToken)
    {
        // A second call does nothing while the first loop exists.
        if (_listenerTask is not null) return;
        _listener.Start();
        _listenerTask = ListenAsync(cancellationToken);
        _logger.LogInformation("Puente AirPrint escuchando en el puerto {Port}.", Port);
    }

    public void UpdateRoutes(AgentConfig config, string secret, IReadOnlyList<PrintRoute> routes)
    {
        // Ordinal sort by RouteId makes the signature independent of the order the server returns
        // routes in.
        var usable = routes.Where(route => route.Enabled && route.IsOnline)
            .OrderBy(route => route.RouteId, StringComparer.Ordinal)
            .ToList();
        // For example, routes r2 then r1 give "r1:Front:P1|r2:Back:P2". A change of id, name or
        // printer name forces re-advertising, while other route fields only refresh the targets
        // below.
        var signature = string.Join('|', usable.Select(route => $"{route.RouteId}:{route.Name}:{route.PrinterName}"));
        if (signature == _routeSignature)
        {
            // The same routes stay advertised, but their targets take the current config and
            // secret, so submissions follow a new pairing or a rotated secret.
            foreach (var route in usable) _routes[route.RouteId] = new RouteTarget(route, config, secret);
            return;
        }

        // Clearing first drops routes that became disabled or offline, so their requests get a
        // not-found response.
        _routes.Clear();
        foreach (var route in usable) _routes[route.RouteId] = new RouteTarget(route, config, secret);

        lock (_advertisingLock)
        {
            // Old profiles are withdrawn and the discovery service is replaced before the new set
            // is announced, so renamed or removed printers do not linger on the network.
            UnadvertiseAll();
            _discovery?.Dispose();
            _discovery = new ServiceDiscovery();
            foreach (var route in usable)
            {
                var profile = CreateProfile(route);
                _discovery.Advertise(profile);
                // Announces each profile twice right away, so clients see the printer without
                // waiting for a query.
                _discovery.Announce(profile, repeat: 2);
                _profiles.Add(profile);
            }
        }

        _routeSignature = signature;
        _logger.LogInformation("AirPrint publico {Count} impresora(s): {Names}",
            usable.Count, string.Join(", ", usable.Select(route => route.Name)));
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        // Stopping the listener on cancellation makes the pending GetContextAsync fail, which is
        // how the loop below wakes up and exits.
        using var registration = cancellationToken.Register(() =>
        {
            try { _listener.Stop(); } catch { /* sin escucha activa */ }
        });
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (cancellationToken.IsCancellationRequested || !_listener.IsListening) { break; }
            // Not awaited, so a slow upload or submission does not block the accept of the next
            // request. Each handler catches and logs its own errors.
            _ = HandleAsync(context, cancellationToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Browser GET or HEAD requests get a plain-text status page instead of IPP.
            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                context.Request.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                await WriteStatusAsync(context, cancellationToken);
                return;
            }
            if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)) { context.Response.StatusCode = 405; return; }

            // Only the last path segment is used, so "/ipp/abc%20d" and "/abc%20d" both resolve to
            // route "abc d".
            var encodedRouteId = context.Request.Url?.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            var routeId = Uri.UnescapeDataString(encodedRouteId);
            var body = await ReadBodyAsync(context.Request.InputStream,
                context.Request.ContentLength64, cancellationToken);
            // The body is read and parsed before the route lookup, because even the not-found
            // reply echoes data from the parsed request.
            var request = IppProtocol.Parse(body);
            if (!_routes.TryGetValue(routeId, out var target))
            {
                await WriteIppAsync(context, IppProtocol.CreateSimpleResponse(request, IppProtocol.ClientErrorNotFound),
                    cancellationToken);
                return;
            }

            // The printer-uri reuses the host name the client connected with, so the client can
            // reach it back the same way.
            var host = context.Request.Url?.Host ?? Dns.GetHostName();
            var printerUri = $"ipp://{host}:{Port}/ipp/{Uri.EscapeDataString(routeId)}";

            byte[] response;
            switch ((IppOperation)request.OperationId)
            {
                case IppOperation.GetPrinterAttributes:
                    response = IppProtocol.CreatePrinterResponse(request, target.Route, printerUri);
                    break;
                case IppOperation.ValidateJob:
                    response = IppProtocol.CreateSimpleResponse(request,
                        ValidateDocumentFormat(request));
                    break;
                case IppOperation.PrintJob:
                    var unsupportedFormat = ValidateDocumentFormat(request);
                    // A job whose declared format is not PDF or Apple Raster is refused before
                    // anything is converted or submitted.
                    if (unsupportedFormat != IppProtocol.SuccessfulOk)
                    {
                        response = IppProtocol.CreateSimpleResponse(request, unsupportedFormat);
                        break;
                    }
                    var documentFormat = IppProtocol.StringAttribute(request, "document-format") ?? "sin especificar";
                    _logger.LogInformation("AirPrint recibio un trabajo {Format} de {Bytes} bytes por la ruta {Route}.",
                        documentFormat, request.Document.Length, target.Route.Name);
                    var pdf = ConvertToPdf(request);
                    var jobId = Guid.NewGuid();
                    var title = IppProtocol.StringAttribute(request, "job-name") ?? "Documento iPhone";
                    // A missing copies value gives 1, 0 becomes 1, and 50 is cut to 20.
                    var copies = Math.Clamp(IppProtocol.IntegerAttribute(request, "copies", 1), 1, 20);
                    _logger.LogInformation("AirPrint convirtio '{Title}' a PDF ({Bytes} bytes); enviando al broker.",
                        title, pdf.Length);
                    var outbound = new OutboundPrintJob(jobId.ToString("N"), title, copies,
                        null,
                        target.Route.RouteId);
                    // Submission uses the config and secret stored with the route at its last
                    // UpdateRoutes. The IPP success reply is built only after this call returns,
                    // so a failed submission ends in the catch block instead.
                    await _api.SubmitAsync(target.Config, target.Secret, outbound, pdf, cancellationToken);
                    response = IppProtocol.CreateSimpleResponse(request, IppProtocol.SuccessfulOk,
                        Math.Abs(jobId.GetHashCode()), $"urn:uuid:{jobId}");
                    _logger.LogInformation("Trabajo AirPrint '{Title}' enviado por la ruta {Route}.", title, target.Route.Name);
                    break;
                default:
                    response = IppProtocol.CreateSimpleResponse(request, IppProtocol.ServerErrorOperationNotSupported);
                    break;
            }

            await WriteIppAsync(context, response, cancellationToken);
        }
        catch (Exception exc)
        {
            // The timestamped message is what the status page shows as the last error.
            Volatile.Write(ref _lastError, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} - {exc.Message}");
            _logger.LogError(exc, "No se pudo procesar la solicitud AirPrint.");
            if (context.Response.OutputStream.CanWrite) context.Response.StatusCode = 500;
        }
        finally { try { context.Response.Close(); } catch { /* respuesta ya cerrada */ } }
    }

    private static ushort ValidateDocumentFormat(IppRequest request)
    {
        var format = IppProtocol.StringAttribute(request, IppProtocol.DocumentFormatAttribute);
        // A missing or blank format is accepted here; ConvertToPdf then decides by the content
        // itself.
        return string.IsNullOrWhiteSpace(format) ||
               format.Equals(IppProtocol.PdfDocumentFormat, StringComparison.OrdinalIgnoreCase) ||
               format.Equals(IppProtocol.AppleRasterDocumentFormat, StringComparison.OrdinalIgnoreCase)
            ? IppProtocol.SuccessfulOk
            : IppProtocol.ClientErrorDocumentFormatNotSupported;
    }

    private static byte[] ConvertToPdf(IppRequest request)
    {
        var format = IppProtocol.StringAttribute(request, IppProtocol.DocumentFormatAttribute);
        // The content is sniffed too, so a raster body labeled with no format, or with PDF, still
        // goes through the raster converter.
        if (format?.Equals(IppProtocol.AppleRasterDocumentFormat, StringComparison.OrdinalIgnoreCase) == true ||
            AppleRasterConverter.IsAppleRaster(request.Document))
        {
            return AppleRasterConverter.ToPdf(request.Document);
        }

        // Five bytes are needed for the "%PDF-" signature. A matching body is passed on unchanged,
        // without further validation.
        if (request.Document.Length >= 5 &&
            request.Document.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
        {
            return request.Document;
        }

        // The message lands in the handler's catch, which answers HTTP 500 and records it as the
        // last error.
        throw new InvalidOperationException("El trabajo no contiene PDF ni Apple Raster valido.");
    }

    private async Task WriteStatusAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var encodedRouteId = context.Request.Url?.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        var routeId = Uri.UnescapeDataString(encodedRouteId);
        var route = _routes.TryGetValue(routeId, out var target) ? target.Route : null;
        // The path resolves to a route the same way as in HandleAsync. An unknown or empty path
        // shows the machine-wide summary, and a known route shows its name and target printer.
        var status = route is null
            ? $"QuabeVo AirPrint activo en {Environment.MachineName}. Rutas publicadas: {_routes.Count}. Ultimo error: {Volatile.Read(ref _lastError)}."
            : $"QuabeVo AirPrint activo. Impresora virtual: {route.Name}. Destino: {route.PrinterName}. Ultimo error: {Volatile.Read(ref _lastError)}.";
        var bytes = Encoding.UTF8.GetBytes(status);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        // HEAD gets the same headers and Content-Length but no body.
        if (!context.Request.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
    }

    internal static async Task<byte[]> ReadBodyAsync(Stream input, long contentLength, CancellationToken cancellationToken)
    {
        // A negative length means the request did not declare one, as with chunked bodies, so
        // reading then continues until the stream ends.
        if (contentLength > MaxDocumentBytes)
            throw new InvalidOperationException("El documento AirPrint excede 100 MB.");

        using var memory = contentLength > 0 && contentLength <= int.MaxValue
            ? new MemoryStream((int)contentLength)
            : new MemoryStream();
        var buffer = new byte[81920];
        var remaining = contentLength;
        // For a declared length of 200000 bytes, the loop asks for 81920, 81920 and then 36160
        // bytes. Asking for no more than what remains keeps it from reading past the body.
        while (contentLength < 0 || remaining > 0)
        {
            var requested = contentLength < 0 ? buffer.Length : (int)Math.Min(buffer.Length, remaining);
            var read = await input.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read == 0)
            {
                if (contentLength < 0) break;
                // Reaching the end of the stream before a declared length is filled is an error.
                // With no declared length it just ends the body.
                throw new InvalidOperationException("El documento AirPrint esta truncado.");
            }
            if (memory.Length + read > MaxDocumentBytes)
                throw new InvalidOperationException("El documento AirPrint excede 100 MB.");
            await memory.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            if (contentLength >= 0) remaining -= read;
        }
        return memory.ToArray();
    }

    private static async Task WriteIppAsync(HttpListenerContext context, byte[] response, CancellationToken cancellationToken)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = IppProtocol.ResponseContentType;
        context.Response.ContentLength64 = response.Length;
        await context.Response.OutputStream.WriteAsync(response, cancellationToken);
    }

    /// <summary>
    /// Dots are replaced because the instance name becomes one DNS label; for example "Sala.1"
    /// gives "Sala 1". The result is cut to the 63-character label limit, and a name that ends up
    /// empty falls back to the default.
    /// </summary>
    private static string CleanInstanceName(string value)
    {
        var sanitized = value.Replace('.', ' ').Trim();
        return sanitized.Length == 0 ? "QuabeVo" : sanitized[..Math.Min(63, sanitized.Length)];
    }

    internal static string RouteUuid(string routeId)
    {
        // Ids that already parse as a GUID, with or without dashes, keep their own value. Other
        // ids get a value hashed from the prefixed id, so the same route always advertises the
        // same UUID across restarts.
        if (Guid.TryParseExact(routeId, "N", out var exact) || Guid.TryParse(routeId, out exact))
            return exact.ToString();

        // Para GUIDs se conserva el UUID original; el resto se deriva de forma estable.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"QuabeVo AirPrint:{routeId}"))[..16];
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes).ToString();
    }

    internal static ServiceProfile CreateProfile(PrintRoute route)
    {
        var addresses = MulticastService.GetLinkLocalAddresses()
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .ToList();
        // Falls back to every non-loopback IPv4 address when the library's link-local list has no
        // IPv4 entry.
        if (addresses.Count == 0)
            addresses = MulticastService.GetIPAddresses()
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .ToList();

        var profile = new ServiceProfile(CleanInstanceName(route.Name), "_ipp._tcp", Port, addresses);
        // Must run before the admin URL is built, because that URL uses the rewritten HostName.
        SetDnsSafeHostName(profile);
        profile.Subtypes.Add("_universal");
        profile.AddProperty("qtotal", "1");
        // The path a client posts to ends in the escaped route id, which HandleAsync unescapes to
        // find the route.
        profile.AddProperty("rp", "ipp/" + Uri.EscapeDataString(route.RouteId));
        profile.AddProperty("ty", "QuabeVo AirPrint Bridge");
        profile.AddProperty("product", "(QuabeVo)");
        // Uses the branch name when there is one, otherwise the agent name.
        profile.AddProperty("note", route.BranchName ?? route.AgentName);
        var routeUuid = RouteUuid(route.RouteId);
        profile.AddProperty("adminurl", $"http://{profile.HostName}:{Port}/ipp/{Uri.EscapeDataString(route.RouteId)}");
        profile.AddProperty("UUID", routeUuid);
        profile.AddProperty("usb_MFG", "OBLEVO");
        profile.AddProperty("usb_MDL", "QuabeVo AirPrint Bridge");
        profile.AddProperty("pdl", "application/pdf,image/urf");
        profile.AddProperty("URF", "V1.4,W8,SRGB24,CP1,RS300");
        profile.AddProperty("priority", "0");
        profile.AddProperty("Color", "T");
        profile.AddProperty("Duplex", "F");
        profile.AddProperty("Copies", "T");
        profile.AddProperty("Collate", "F");
        profile.AddProperty("Scan", "F");
        profile.AddProperty("Fax", "F");
        profile.AddProperty("kind", "document");
        profile.AddProperty("PaperMax", "legal-A4");
        profile.AddProperty("air", "none");
        return profile;
    }

    private static void SetDnsSafeHostName(ServiceProfile profile)
    {
        // For example, "PC_Sales 2" becomes "pc-sales-2", and a name with only symbols falls back
        // to "windows".
        var safeMachine = new string(Environment.MachineName.ToLowerInvariant()
            .Select(character => char.IsAsciiLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        if (safeMachine.Length == 0) safeMachine = "windows";
        profile.HostName = "quabevo-" + safeMachine + ".local";
        // The records created by the profile constructor still carry the old host name, so the SRV
        // target and address records are renamed here to match.
        foreach (var resource in profile.Resources)
        {
            if (resource is SRVRecord service) service.Target = profile.HostName;
            else if (resource is AddressRecord address) address.Name = profile.HostName;
        }
    }

    private void UnadvertiseAll()
    {
        if (_discovery is not null)
            foreach (var profile in _profiles)
                try { _discovery.Unadvertise(profile); } catch { /* el anuncio puede haberse retirado ya */ }
        _profiles.Clear();
    }

    public void Dispose()
    {
        lock (_advertisingLock)
        {
            UnadvertiseAll();
            _discovery?.Dispose();
            _discovery = null;
        }
        try { _listener.Close(); } catch { /* cierre idempotente */ }
        // The bridge disposes the API client it was given, so callers must not use that client
        // after Dispose.
        _api.Dispose();
    }

    /// <summary>
    /// Keeps the config and secret that were current for a route at the last UpdateRoutes, so a job
    /// is submitted with them.
    /// </summary>
    private sealed record RouteTarget(PrintRoute Route, AgentConfig Config, string Secret);
}
