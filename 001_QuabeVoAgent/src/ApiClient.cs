using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuabeVo.Agent;

/// <summary>
/// Positional record, so equality compares all eight values.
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

internal sealed class ApiError
{
    /// <summary>
    /// JSON key "message" is matched exactly by this attribute; a missing key leaves Message null.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
