/*
 * Shows a read-only, auto-scrolling view of the tail of the agent's diagnostic log, polling it
 * every 750 ms while the window is open. The timer starts on Shown and stops on FormClosed. Each
 * tick re-reads the tail and replaces the text only when it has changed. The buttons copy the
 * text, refresh at once, or open the folder holding the log.
 */
namespace QuabeVo.Agent;

internal sealed class LiveMonitorForm : Form
{
    private readonly RichTextBox _events;
    private readonly Label _path;
    private readonly System.Windows.Forms.Timer _timer;
    private string _lastText = "";

    public LiveMonitorForm()
    {
        _events = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(18, 22, 28), ForeColor = Color.Gainsboro, Font = new Font(FontFamily.GenericMonospace, 9.5f), WordWrap = false };
        _path = new Label { AutoSize = true, Text = MachineAgentStore.LiveLogPath };
        // Keep this in step with the 0.75 seconds promised in the header label.
        _timer = new() { Interval = 750 };
        Text = "Monitor en vivo - QuabeVo " + AgentVersion.Current;
        MinimumSize = new(900, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        BuildUi();
        _timer.Tick += (_, _) => RefreshEvents();
        // Loading once before starting the timer fills the window at once instead of after the
        // first interval.
        Shown += (_, _) => { RefreshEvents(); _timer.Start(); };
        FormClosed += (_, _) => _timer.Stop();
    }

    private void BuildUi()
    {
        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10), ColumnCount = 1 };
        top.Controls.Add(new Label { AutoSize = true, Font = new(SystemFonts.DefaultFont, FontStyle.Bold), Text = "Versión instalada: " + AgentVersion.Current + "   •   Actualización automática cada 0.75 segundos" });
        top.Controls.Add(_path);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new(10) };
        var copy = new Button { Text = "Copiar todo", AutoSize = true };
        var folder = new Button { Text = "Abrir carpeta del registro", AutoSize = true };
        var refresh = new Button { Text = "Actualizar ahora", AutoSize = true };
        // Clipboard.SetText rejects an empty string, hence the guard.
        copy.Click += (_, _) => { if (!string.IsNullOrEmpty(_events.Text)) Clipboard.SetText(_events.Text); };
        folder.Click += (_, _) => OpenLogFolder();
        refresh.Click += (_, _) => RefreshEvents();
        buttons.Controls.Add(copy); buttons.Controls.Add(folder); buttons.Controls.Add(refresh);
        // The fill control is added first so that the docked top and bottom panels claim their
        // space before it takes the rest.
        Controls.Add(_events); Controls.Add(top); Controls.Add(buttons);
    }

    private void RefreshEvents()
    {
        var text = AgentDiagnostics.ReadTail();
        // Skipping unchanged text keeps the view from being reset and rescrolled on every tick.
        if (text == _lastText) return;
        _lastText = text;
        _events.Text = text;
        _events.SelectionStart = _events.TextLength;
        _events.ScrollToCaret();
    }

    private void OpenLogFolder()
    {
        try
        {
            // Creating the folder first lets the shell open it even before any log exists; any
            // failure is shown in a dialog.
            Directory.CreateDirectory(MachineAgentStore.DirectoryPath);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = MachineAgentStore.DirectoryPath, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "QuabeVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
