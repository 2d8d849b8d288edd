// Stands in for Windows' background tasks (Windows.ApplicationModel.Background): the print system
// creates a task, runs it with an instance, and waits for its deferral to complete.
namespace Windows.ApplicationModel.Background;

public interface IBackgroundTask
{
    void Run(IBackgroundTaskInstance taskInstance);
}

public interface IBackgroundTaskInstance
{
    object? TriggerDetails { get; }

    BackgroundTaskDeferral GetDeferral();
}

/// <summary>
/// Not a Windows type: the instance the print system hands to a task it runs.
/// </summary>
public sealed class BackgroundTaskInstance(object? triggerDetails) : IBackgroundTaskInstance
{
    public object? TriggerDetails { get; } = triggerDetails;

    public BackgroundTaskDeferral Deferral { get; } = new();

    public BackgroundTaskDeferral GetDeferral() => Deferral;
}

public sealed class BackgroundTaskDeferral
{
    private readonly TaskCompletionSource<bool> _completed = new();

    /// <summary>
    /// Not a Windows member: completes when the task releases the deferral.
    /// </summary>
    public Task Completed => _completed.Task;

    public void Complete() => _completed.TrySetResult(true);
}
