/*
 * Immutable records for a pairing request, the agent identity and secret a pairing yields, and the
 * saved agent configuration including its API base URL.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace QuabeVo.Agent;

internal sealed record PairRequest(
    string Code,
    string? AgentName,
    string? MachineName,
    string? Version);

internal sealed record PairResult(
    string AgentId,
    string Secret,
    string? TenantKey,
    int? BranchId,
    string? BranchName);

internal sealed record AgentConfig(
    string ApiBaseUrl,
    string AgentId,
    string ProtectedSecret,
    string? TenantKey,
    int? BranchId,
    string? BranchName,
    string? AgentName);
