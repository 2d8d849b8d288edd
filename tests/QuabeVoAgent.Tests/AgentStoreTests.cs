using Microsoft.Extensions.Logging;
using Xunit;

namespace QuabeVo.Agent.Tests;

[Collection("Machine")]
public class AgentStoreTests
{
    [Fact]
    public async Task PairingStoresTheBrokersAgentWithItsSecretProtected()
    {
        // Only a body with the exact code DEMO-1 is paired, so the padded code passed below must
        // reach the broker trimmed.
        using var broker = new FakeBroker(call => call.Text.Contains("\"code\":\"DEMO-1\"")
            ? (200, """{"agentId":"a1","secret":"s3cr3t","tenantKey":"demo","branchId":1,"branchName":"Centro"}""")
            : (400, """{"message":"Codigo invalido."}"""));
        Machine.Reset();
        using var api = new QuabeVoApiClient();

        // Spaces and the trailing slash are dropped, so the stored URL equals broker.Url exactly.
        var url = QuabeVoApiClient.NormalizeBaseUrl(" " + broker.Url + "/ ");
        var result = await api.PairAsync(url, " DEMO-1 ", "Caja 1", CancellationToken.None);
        MachineAgentStore.Save(new AgentConfig(url, result.AgentId, MachineAgentStore.ProtectSecret(result.Secret),
            result.TenantKey, result.BranchId, result.BranchName, "Caja 1"));
        // A 400 whose JSON carries a message surfaces that message as the exception text.
        var wrongCode = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PairAsync(url, "OTRO", "Caja 1", CancellationToken.None));

        var saved = MachineAgentStore.Load()!;
        Assert.Equal((broker.Url, "a1", "demo", (int?)1, "Centro"), (saved.ApiBaseUrl, saved.AgentId, saved.TenantKey, saved.BranchId, saved.BranchName));
        // The file on disk holds only the protected form of the secret.
        Assert.DoesNotContain("s3cr3t", File.ReadAllText(MachineAgentStore.ConfigPath));
        Assert.Equal("s3cr3t", MachineAgentStore.UnprotectSecret(saved.ProtectedSecret));
        Assert.Equal("POST /api/agent/pair", broker.Calls[0].Route);
        Assert.Contains($"\"machineName\":\"{Environment.MachineName}\",\"version\":\"{AgentVersion.Current}\"", broker.Calls[0].Text);
        // Pairing happens before any credentials exist, so it goes out without an Authorization
        // header.
        Assert.Null(broker.Calls[0].Authorization);
        Assert.Equal("Codigo invalido.", wrongCode.Message);
    }

    [Fact]
    public async Task BrokerErrorsCarryItsMessageOrElseTheStatus()
    {
        using var broker = new FakeBroker(call => call.Route switch
        {
            "POST /api/agent/jobs/claim" => (404, """{"message":"La ruta no existe."}"""),
            "GET /api/agent/routes" => (500, "<html>"),
            _ => (401, "{}"),
        });
        // Reset without a broker URL saves nothing, and the client works from the config passed
        // in, so only the URL needs changing.
        var config = Machine.Reset();
        config = config with { ApiBaseUrl = broker.Url };
        using var api = new QuabeVoApiClient();

        var claim = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ClaimAsync(config, Machine.Secret, CancellationToken.None));
        var routes = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetRoutesAsync(config, Machine.Secret, CancellationToken.None));
        var heartbeat = await Assert.ThrowsAsync<InvalidOperationException>(() => api.HeartbeatAsync(config, Machine.Secret, [], CancellationToken.None));

        Assert.Equal("La ruta no existe.", claim.Message);
        // An HTML body has no message, so the status code and its reason phrase are used.
        Assert.Equal("El servidor respondio 500 (Internal Server Error).", routes.Message);
        // An empty JSON object has no message either and falls back the same way.
        Assert.Equal("El servidor respondio 401 (Unauthorized).", heartbeat.Message);
    }

    [Theory]
    [InlineData(" https://print.example:7443/ ", "https://print.example:7443")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("ftp://print.example", null)]
    [InlineData("print.example", null)]
    [InlineData("", null)]
    public void NormalizeBaseUrlKeepsOnlyAbsoluteHttpUrls(string value, string? expected)
    {
        // A non-http scheme, a host without a scheme and an empty string are all refused with the
        // same message.
        if (expected is null)
            Assert.Equal("La direccion del servidor debe ser una URL http o https valida.",
                Assert.Throws<InvalidOperationException>(() => QuabeVoApiClient.NormalizeBaseUrl(value)).Message);
        else
            Assert.Equal(expected, QuabeVoApiClient.NormalizeBaseUrl(value));
    }

    [Fact]
    public void JournalKeepsEachJobOnceIgnoringCaseAndNeverOverwritesADamagedFile()
    {
        Machine.Reset();
        var journal = new MachineJobJournal();

        // This differs only in case, so it is dropped and the first spelling is kept.
        journal.Add("Job-A");
        journal.Add("job-a");
        journal.Add("Job-B");
        // A fresh instance sees the entry, so each Add reaches the file.
        Assert.True(new MachineJobJournal().Contains("JOB-B"));
        Assert.Equal(["Job-A", "Job-B"], journal.GetAll());
        journal.Remove("JOB-A");
        Assert.Equal(["Job-B"], journal.GetAll());

        // A truncated JSON array: Add must fail while reading it and leave the file exactly as it
        // was.
        File.WriteAllText(MachineAgentStore.JournalPath, "[\"Job-B\",");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => journal.Add("Job-C"));
        Assert.Equal("[\"Job-B\",", File.ReadAllText(MachineAgentStore.JournalPath));
    }

    [Fact]
    public void LiveLogIsWrittenOnOneLineTailedFromAWholeLineAndRotatedPast5MiB()
    {
        Machine.Reset();
        Assert.Equal("El servicio aun no ha generado eventos.", AgentDiagnostics.ReadTail());

        // The line break becomes a space so each event stays on one line.
        AgentDiagnostics.Write(LogLevel.Warning, "Prueba", "dos\nlineas");
        Assert.EndsWith(" [WARNING] [Prueba] dos lineas" + Environment.NewLine, AgentDiagnostics.ReadTail());

        // Twenty thousand lines put the file well past 512 KiB, so the tail is cut and then moved
        // to the next line start; the 500,000 lower bound allows for the dropped partial line.
        File.WriteAllText(MachineAgentStore.LiveLogPath, string.Concat(Enumerable.Range(0, 20_000).Select(index => $"linea {index:D5} ........................\n")));
        var tail = AgentDiagnostics.ReadTail();
        Assert.InRange(tail.Length, 500_000, 512 * 1024);
        Assert.StartsWith("linea ", tail);
        Assert.EndsWith("linea 19999 ........................\n", tail);

        // A file already at 5 MiB is moved whole to .1 before the next event, so the new file
        // holds only that event.
        File.WriteAllText(MachineAgentStore.LiveLogPath, new string('x', 5 * 1024 * 1024));
        AgentDiagnostics.Write(LogLevel.Information, "Prueba", "nuevo");
        Assert.Equal(5 * 1024 * 1024, new FileInfo(MachineAgentStore.LiveLogPath + ".1").Length);
        Assert.EndsWith("[INFORMATION] [Prueba] nuevo" + Environment.NewLine, File.ReadAllText(MachineAgentStore.LiveLogPath));
        Assert.DoesNotContain("x", File.ReadAllText(MachineAgentStore.LiveLogPath));
    }

    [Fact]
    public void PerUserConfigurationMovesToTheMachineOnlyWhenTheMachineHasNone()
    {
        Machine.Reset();
        // A per-user pairing while the machine has none; after migration its secret must still be
        // readable through the machine store.
        ConfigStore.Save(new AgentConfig("http://127.0.0.1:5080", "a-usuario", ConfigStore.ProtectSecret("clave"), "demo", null, null, "Caja"));
        try
        {
            Assert.True(MachineAgentStore.MigrateCurrentUserConfiguration());
            var moved = MachineAgentStore.Load()!;
            Assert.Equal(("a-usuario", "Caja"), (moved.AgentId, moved.AgentName));
            Assert.Equal("clave", MachineAgentStore.UnprotectSecret(moved.ProtectedSecret));
            // Once the machine has a config, migration does nothing and returns false.
            Assert.False(MachineAgentStore.MigrateCurrentUserConfiguration());
        }
        finally
        {
            // Machine.Reset clears only the machine folder, so the per-user file is removed here.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblevo", "NormeRen", "config.json"));
        }
    }
}
