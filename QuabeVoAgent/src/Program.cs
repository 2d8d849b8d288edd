namespace QuabeVo.Agent;

internal static class AgentVersion
{
    public static string Current { get; } = typeof(AgentVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

internal static class Program
{
    /// <summary>
    /// No argument runs the service; --configure and --monitor open their windows.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--configure", StringComparer.OrdinalIgnoreCase))
        {
            MachineAgentStore.MigrateCurrentUserConfiguration();
            Application.EnableVisualStyles();
            Application.Run(new ConfigureForm());
        }
        else if (args.Contains("--monitor", StringComparer.OrdinalIgnoreCase))
        {
            Application.EnableVisualStyles();
            Application.Run(new LiveMonitorForm());
        }
        else
        {
            UniversalServiceHost.RunAsync(args).GetAwaiter().GetResult();
        }
    }
}
