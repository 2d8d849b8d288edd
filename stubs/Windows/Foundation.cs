// Stands in for Windows.Foundation: Windows' asynchronous operations, each wrapping a Task.
namespace Windows.Foundation;

public sealed class AsyncAction(Task task)
{
    public Task AsTask() => task;
}

public sealed class AsyncOperation<TResult>(Task<TResult> task)
{
    public Task<TResult> AsTask() => task;
}

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
