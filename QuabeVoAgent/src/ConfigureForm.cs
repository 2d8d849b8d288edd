/*
 * Window for pairing this agent with a server using a pairing code. When opened, it fills the
 * fields from any saved agent settings. The button normalizes the URL, sends the code and agent
 * name through the API client, then saves the returned agent id, protected secret, tenant and
 * branch. Both outcomes appear in the status label, not in dialogs.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuabeVo.Agent;

internal sealed class ConfigureForm : Form {
    private readonly TextBox _apiUrl;
    private readonly TextBox _agentName;
    private readonly TextBox _pairingCode;
    private readonly Button _save;
    private readonly Label _status;
    private readonly QuabeVoApiClient _api;

    public ConfigureForm() {
        // This default address is replaced below whenever settings already exist.
        _apiUrl = new TextBox { Text = "https://print-server.example:7443", Dock = DockStyle.Fill };
        _agentName = new TextBox { Text = Environment.MachineName, Dock = DockStyle.Fill };
        // Upper-case character casing means the code is always sent in capitals.
        _pairingCode = new TextBox { PlaceholderText = "Codigo de vinculacion", CharacterCasing = CharacterCasing.Upper, Dock = DockStyle.Fill };
        _save = new Button { Text = "Vincular", AutoSize = true };
        _status = new Label { AutoSize = true };
        _api = new();
        Text = "Configurar QuabeVo";
        MinimumSize = new Size(640, 260);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        var existing = MachineAgentStore.Load();
        if (existing is not null) {
            _apiUrl.Text = existing.ApiBaseUrl;
            _agentName.Text = existing.AgentName;
            _status.Text = "Vinculado actualmente a " + existing.TenantKey + ". Un nuevo codigo reemplazara la vinculacion.";
        }

        BuildUi();
        // PairAsync wraps all its work in try/catch, so no exception escapes from this async event
        // handler.
        _save.Click += async (_, _) => await PairAsync();
        // The API client lives as long as the form and is disposed only when the form closes.
        FormClosed += (_, _) => _api.Dispose();
    }

    private void BuildUi() {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2, RowCount = 5 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label { Text = "Servidor OBLEVO", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); table.Controls.Add(_apiUrl, 1, 0);
        table.Controls.Add(new Label { Text = "Nombre del agente", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1); table.Controls.Add(_agentName, 1, 1);
        table.Controls.Add(new Label { Text = "Codigo", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2); table.Controls.Add(_pairingCode, 1, 2);
        table.Controls.Add(_status, 0, 3); table.SetColumnSpan(_status, 2);
        table.Controls.Add(_save, 1, 4);
        Controls.Add(table);
    }

    private async Task PairAsync() {
        if (string.IsNullOrWhiteSpace(_pairingCode.Text) || string.IsNullOrWhiteSpace(_agentName.Text)) {
            SetStatus("Digite el codigo y el nombre del agente.", Color.Firebrick);
            return;
        }

        // Disabling the button blocks a second request while one is pending; finally re-enables it
        // after both success and failure.
        _save.Enabled = false;
        try {
            var url = QuabeVoApiClient.NormalizeBaseUrl(_apiUrl.Text);
            var result = await _api.PairAsync(url, _pairingCode.Text, _agentName.Text, CancellationToken.None);
            // Settings are saved only after the server accepts the code, so a failed attempt
            // leaves the existing pairing untouched.
            MachineAgentStore.Save(new AgentConfig(
                url,
                result.AgentId,
                MachineAgentStore.ProtectSecret(result.Secret),
                result.TenantKey,
                result.BranchId,
                result.BranchName,
                _agentName.Text.Trim()));
            SetStatus("Vinculado a " + result.TenantKey + ". El servicio se conectara en unos segundos.", Color.DarkGreen);
            // Clearing the code after success keeps another click from resending it.
            _pairingCode.Clear();
        } catch (Exception ex) {
            SetStatus(ex.Message, Color.Firebrick);
        } finally {
            _save.Enabled = true;
        }
    }

    private void SetStatus(string text, Color color) { _status.Text = text; _status.ForeColor = color; }
}
