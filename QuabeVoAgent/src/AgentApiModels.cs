/*
 * Immutable records that carry printer registrations, status snapshots, heartbeat payloads,
 * claimed jobs and error reports; records compare by value.
 */
namespace QuabeVo.Agent;

internal sealed record PrinterRegistration(string WindowsName, bool IsDefault);

/// <summary>
/// Equality checks Printers by list reference, not by contents, so two snapshots listing the same
/// printers in separate lists compare unequal.
/// </summary>
internal sealed record MachineAgentStatus(
    bool Connected,
    string Message,
    string TenantKey,
    string AgentName,
    IReadOnlyList<PrinterRegistration> Printers,
    DateTimeOffset UpdatedAt);

internal sealed record HeartbeatRequest(
    string AgentName,
    string MachineName,
    string Version,
    IReadOnlyList<PrinterRegistration> Printers);

/// <summary>
/// PaperWidthMm is nullable, so a claimed job may carry no width.
/// </summary>
internal sealed record ClaimedJob(
    string JobId,
    string PrinterId,
    string WindowsName,
    string Title,
    string FileName,
    string PdfSha256,
    int Copies,
    int? PaperWidthMm,
    int Attempt);

internal sealed record FailureRequest(string Error);

internal sealed record OutboundPrintJob(
    string JobId,
    string Title,
    int Copies,
    string PrinterId,
    string RouteId);
