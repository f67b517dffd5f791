/*
 * Tests that TaskAggregator runs a provider once for concurrent callers with the same identifier,
 * across its four ExecuteAsync overloads (synchronous or asynchronous provider, with or without a
 * result). Each overload is wrapped in an Execute delegate, so the shared helpers run one scenario
 * against all four. A helper builds a fresh registry and a TestProvider whose task is driven by a
 * TaskCompletionSource, then starts callers, ends that task by success, failure or cancellation,
 * and checks what the callers see and that the registry entry was removed.
 */
using Provider;
using System.Collections.Concurrent;
using Xunit;

namespace TaskOptimization.Tests;

public class TaskAggregatorTests
{
    private const string Id = "job";

    [Fact]
    public async Task SynchronousProviderWithResultRunsOnceForConcurrentCallers()
    {
        var callers = await AssertConcurrentCallersShareOneRun<Task<int>>(SynchronousWithResult);
        // The callers were awaited by the helper already, so Result returns 42 at once without
        // blocking.
        Assert.All(callers, caller => Assert.Equal(42, caller.Result));
    }

    [Fact]
    public async Task AsynchronousProviderWithResultRunsOnceForConcurrentCallers()
    {
        var callers = await AssertConcurrentCallersShareOneRun<Task<int>>(AsynchronousWithResult);
        Assert.All(callers, caller => Assert.Equal(42, caller.Result));
    }

    [Fact]
    public Task SynchronousProviderRunsOnceForConcurrentCallers() =>
        AssertConcurrentCallersShareOneRun<Task>(Synchronous);

    [Fact]
    public Task AsynchronousProviderRunsOnceForConcurrentCallers() =>
        AssertConcurrentCallersShareOneRun<Task>(Asynchronous);

    [Fact]
    public void EachOverloadRefusesNullArgumentsAndAnEmptyIdentifier()
    {
        // Each overload gets its own provider and registry, so a failed check names the overload
        // that broke.
        AssertArgumentsChecked<Task<int>>(SynchronousWithResult);
        AssertArgumentsChecked<Task<int>>(AsynchronousWithResult);
        AssertArgumentsChecked<Task>(Synchronous);
        AssertArgumentsChecked<Task>(Asynchronous);
    }

    [Fact]
    public async Task FailureReachesEveryCallerAsAggregateExceptionAndReleasesTheEntry()
    {
        var failure = new InvalidOperationException("failed");
        // One exception instance is shared by all four runs, so the Assert.Same below can prove it
        // reached each caller unwrapped just one level.
        void Fail(TaskCompletionSource<int> source) => source.SetException(failure);
        var exceptions = new[]
        {
            await AssertEveryCallerThrows<Task<int>, AggregateException>(SynchronousWithResult, Fail),
            await AssertEveryCallerThrows<Task<int>, AggregateException>(AsynchronousWithResult, Fail),
            await AssertEveryCallerThrows<Task, AggregateException>(Synchronous, Fail),
            await AssertEveryCallerThrows<Task, AggregateException>(Asynchronous, Fail),
        };
        // Four overloads with two callers each give eight exceptions; every one must carry the
        // provider's exception itself as InnerException.
        Assert.All(exceptions.SelectMany(callers => callers), exception => Assert.Same(failure, exception.InnerException));
    }

    [Fact]
    public async Task CancellationReachesEveryCallerAsTaskCanceledExceptionAndReleasesTheEntry()
    {
        await AssertEveryCallerThrows<Task<int>, TaskCanceledException>(SynchronousWithResult, source => source.SetCanceled());
        await AssertEveryCallerThrows<Task<int>, TaskCanceledException>(AsynchronousWithResult, source => source.SetCanceled());
        await AssertEveryCallerThrows<Task, TaskCanceledException>(Synchronous, source => source.SetCanceled());
        await AssertEveryCallerThrows<Task, TaskCanceledException>(Asynchronous, source => source.SetCanceled());
        // These runs cancel the caller's token rather than the provided task, so the caller gives
        // up while the shared job keeps running.
        await AssertCancelledCallerReleasesTheEntry<Task<int>>(SynchronousWithResult);
        await AssertCancelledCallerReleasesTheEntry<Task<int>>(AsynchronousWithResult);
        await AssertCancelledCallerReleasesTheEntry<Task>(Synchronous);
        await AssertCancelledCallerReleasesTheEntry<Task>(Asynchronous);
    }

    /// <summary>
    /// TestProvider implements both IProvider interfaces, so the cast picks the overload; without
    /// it the call would be ambiguous.
    /// </summary>
    private static Task<int> SynchronousWithResult(TestProvider<Task<int>> provider, string id, ConcurrentDictionary<string, Task<int>> registry, CancellationToken cancellationToken) =>
        TaskAggregator<int>.ExecuteAsync((IProvider<Task<int>>)provider, id, registry, cancellationToken);

    private static Task<int> AsynchronousWithResult(TestProvider<Task<int>> provider, string id, ConcurrentDictionary<string, Task<int>> registry, CancellationToken cancellationToken) =>
        TaskAggregator<int>.ExecuteAsync((Provider.Asynchronous.IProvider<Task<int>>)provider, id, registry, cancellationToken);

    private static Task Synchronous(TestProvider<Task> provider, string id, ConcurrentDictionary<string, Task> registry, CancellationToken cancellationToken) =>
        TaskAggregator.ExecuteAsync((IProvider<Task>)provider, id, registry, cancellationToken);

    private static Task Asynchronous(TestProvider<Task> provider, string id, ConcurrentDictionary<string, Task> registry, CancellationToken cancellationToken) =>
        TaskAggregator.ExecuteAsync((Provider.Asynchronous.IProvider<Task>)provider, id, registry, cancellationToken);

    /// <summary>
    /// Starts three callers with one identifier, lets the provided task succeed, and checks that they shared one
    /// provider call, that the entry was released and that a later call runs the provider again.
    /// </summary>
    private static async Task<TTask[]> AssertConcurrentCallersShareOneRun<TTask>(Execute<TTask> execute)
        where TTask : Task
    {
        var (source, provider, registry, callers) = Start(execute, 3);
        // One call after three starts shows the sharing is decided when a caller starts, not when
        // the task finishes.
        Assert.Equal(1, provider.Calls);
        source.SetResult(42);
        await Task.WhenAll(callers);
        // Sharing means every caller holds the very same task object, not just an equal result.
        Assert.All(callers, caller => Assert.Same(callers[0], caller));
        // The entry must be gone once the job ends, or a later call would get the finished task
        // back instead of a new run.
        Assert.Empty(registry);
        // The provided task has finished already, so this run ends at once and must still release the entry.
        await execute(provider, Id, registry, CancellationToken.None);
        Assert.Empty(registry);
        // The second provider call proves the released identifier starts a fresh run.
        Assert.Equal(2, provider.Calls);
        return callers;
    }

    /// <summary>
    /// Starts two callers with one identifier, ends the provided task with <paramref name="end"/>, and checks that
    /// each caller throws <typeparamref name="TException"/> and that the entry was released.
    /// </summary>
    private static async Task<TException[]> AssertEveryCallerThrows<TTask, TException>(Execute<TTask> execute, Action<TaskCompletionSource<int>> end)
        where TTask : Task
        where TException : Exception
    {
        var (source, _, registry, callers) = Start(execute, 2);
        end(source);
        // Each caller is awaited on its own, so every one of them, not just the first, must throw
        // TException.
        var exceptions = await Task.WhenAll(callers.Select(caller => Assert.ThrowsAsync<TException>(() => caller)));
        Assert.Empty(registry);
        return exceptions;
    }

    /// <summary>
    /// Cancels the caller's token while the job runs, checks that the caller sees the cancellation, and that the
    /// entry is released once the job ends.
    /// </summary>
    private static async Task AssertCancelledCallerReleasesTheEntry<TTask>(Execute<TTask> execute)
        where TTask : Task
    {
        var source = new TaskCompletionSource<int>();
        // Passing source.Task as ready makes the asynchronous provider wait on it; the synchronous
        // one ignores it and returns the pending task.
        var provider = new TestProvider<TTask>(() => (TTask)(Task)source.Task, source.Task);
        var registry = new ConcurrentDictionary<string, TTask>();
        using var cancellation = new CancellationTokenSource();
        var caller = execute(provider, Id, registry, cancellation.Token);
        // The entry has to be in the registry as soon as execute returns, before any task
        // finishes; it is kept because the caller's task ends before it.
        var entry = registry[Id];
        cancellation.Cancel();
        // ThrowsAnyAsync accepts any OperationCanceledException subtype, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => caller);
        source.SetResult(42);
        // WhenAny waits for the entry to end without rethrowing its outcome, whether it succeeded
        // or was cancelled.
        await Task.WhenAny(entry);
        Assert.Empty(registry);
    }

    private static (TaskCompletionSource<int>, TestProvider<TTask>, ConcurrentDictionary<string, TTask>, TTask[]) Start<TTask>(Execute<TTask> execute, int count)
        where TTask : Task
    {
        var source = new TaskCompletionSource<int>();
        // Task<int> cannot convert straight to a type parameter, so the value goes through Task
        // first; this works for TTask of Task and Task<int>.
        var provider = new TestProvider<TTask>(() => (TTask)(Task)source.Task);
        var registry = new ConcurrentDictionary<string, TTask>();
        return (source, provider, registry, Enumerable.Range(0, count).Select(_ => execute(provider, Id, registry, CancellationToken.None)).ToArray());
    }

    private static void AssertArgumentsChecked<TTask>(Execute<TTask> execute)
        where TTask : Task
    {
        // The provider throws if it is ever run, so each bad argument must be refused before the
        // provider is asked.
        var provider = new TestProvider<TTask>(() => throw new InvalidOperationException("The provider must not run."));
        var registry = new ConcurrentDictionary<string, TTask>();
        // Assert.Throws rather than ThrowsAsync means each check must throw during the call
        // itself, not inside the returned task.
        Assert.Throws<ArgumentNullException>(() => (object)execute(null!, Id, registry, CancellationToken.None));
        Assert.Throws<ArgumentNullException>(() => (object)execute(provider, null!, registry, CancellationToken.None));
        Assert.Throws<ArgumentNullException>(() => (object)execute(provider, Id, null!, CancellationToken.None));
        // Assert.Throws needs the exact type, so an empty identifier must give ArgumentException
        // itself, not ArgumentNullException.
        Assert.Throws<ArgumentException>(() => (object)execute(provider, "", registry, CancellationToken.None));
    }

    /// <summary>
    /// TTask is Task or Task&lt;int&gt;, matching the overload's return type and the registry's
    /// value type.
    /// </summary>
    private delegate TTask Execute<TTask>(TestProvider<TTask> provider, string id, ConcurrentDictionary<string, TTask> registry, CancellationToken cancellationToken)
        where TTask : Task;

    /// <summary>
    /// A provider, synchronous and asynchronous, that counts its calls. The asynchronous one hands the value on once
    /// <paramref name="ready"/> has finished, unless the token is cancelled first.
    /// </summary>
    private sealed class TestProvider<T>(Func<T> getValue, Task? ready = null) : IProvider<T>, Provider.Asynchronous.IProvider<T>
    {
        /// <summary>
        /// Both interfaces count here, since GetValueAsync goes through GetValue.
        /// </summary>
        public int Calls { get; private set; }

        public T GetValue()
        {
            Calls++;
            return getValue();
        }

        public async Task<T> GetValueAsync(CancellationToken cancellationToken)
        {
            // The value is taken and counted before waiting, so a cancelled wait still shows up as
            // one provider call.
            var value = GetValue();
            // WaitAsync throws OperationCanceledException if the token is cancelled before ready
            // finishes; a null ready means no wait.
            await (ready ?? Task.CompletedTask).WaitAsync(cancellationToken);
            return value;
        }
    }
}
