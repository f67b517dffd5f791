using Provider;
using System.Collections.Concurrent;

namespace TaskOptimization;

/// <summary>
/// Provides functionality for managing task execution and ensuring single-instance execution for tasks with the same identifier.
/// </summary>
public static class TaskAggregator
{
    /// <summary>
    /// Executes a task using the specified task provider and returns a task that represents the execution (synchronous only).
    /// Rethrows exceptions that occurred during the execution.
    /// </summary>
    /// <param name="taskProvider">The provider used to create and manage the task.</param>
    /// <param name="taskIdentifier">The unique identifier for the task to ensure single-instance execution.</param>
    /// <param name="taskRegistry">An immutable field used for storing tasks by their identifier.</param>
    /// <param name="cancellationToken">A token to cancel the task execution.</param>
    /// <returns>A <see cref="Task"/> representing the execution of the task.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="taskProvider"/>, <paramref name="taskIdentifier"/> or <paramref name="taskRegistry"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="taskIdentifier"/> is empty.</exception>
    public static Task ExecuteAsync(IProvider<Task> taskProvider, string taskIdentifier, ConcurrentDictionary<string, Task> taskRegistry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(taskProvider);
        ArgumentNullException.ThrowIfNull(taskIdentifier);
        ArgumentNullException.ThrowIfNull(taskRegistry);
        if (taskIdentifier.Length == 0)
        {
            throw new ArgumentException("taskIdentifier can't be empty.", nameof(taskIdentifier));
        }

        // Callers passing the same identifier wait, each with their own token, on the stored continuation
        // task, so they share one job instead of each starting their own.
        var registeredTask = taskRegistry.GetOrAdd(taskIdentifier, key => taskProvider.GetValue()
            .ContinueWith(continuationTask =>
            {
                // The entry is removed before the outcome is rethrown, so a failed or cancelled
                // job is not handed to later callers, and the next call with this key starts a new
                // job.
                taskRegistry.TryRemove(key, out _);
                if (continuationTask.IsFaulted)
                {
                    // The whole AggregateException is thrown, so awaiting callers receive it
                    // rather than the inner exception. Exception is nullable, hence the fallback.
                    throw continuationTask.Exception ?? throw new InvalidOperationException("Task faulted without exception.");
                }
                else if (continuationTask.IsCanceled)
                {
                    // Callers see a fresh TaskCanceledException, which carries no details from the
                    // original cancellation.
                    throw new TaskCanceledException();
                }
            }));
        if (registeredTask.IsCompleted)
        {
            // A job that ended before its task was stored could not release the key, so it is released here.
            taskRegistry.TryRemove(new KeyValuePair<string, Task>(taskIdentifier, registeredTask));
        }
        return registeredTask.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Executes a task using the specified task provider and returns a task that represents the execution (ASYNCHRONOUS only).
    /// Rethrows exceptions that occurred during the execution.
    /// </summary>
    /// <param name="asynchronousTaskProvider">The provider used to create and manage the task.</param>
    /// <param name="taskIdentifier">The unique identifier for the task to ensure single-instance execution.</param>
    /// <param name="taskRegistry">An immutable field used for storing tasks by their identifier.</param>
    /// <param name="cancellationToken">A token to cancel the task execution.</param>
    /// <returns>A <see cref="Task"/> representing the execution of the task.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="asynchronousTaskProvider"/>, <paramref name="taskIdentifier"/> or <paramref name="taskRegistry"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="taskIdentifier"/> is empty.</exception>
    public static Task ExecuteAsync(Provider.Asynchronous.IProvider<Task> asynchronousTaskProvider, string taskIdentifier, ConcurrentDictionary<string, Task> taskRegistry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(asynchronousTaskProvider);
        ArgumentNullException.ThrowIfNull(taskIdentifier);
        ArgumentNullException.ThrowIfNull(taskRegistry);
        if (taskIdentifier.Length == 0)
        {
            throw new ArgumentException("taskIdentifier can't be empty.", nameof(taskIdentifier));
        }

        // The async lambda returns its task at its first await, and that task is what gets stored,
        // so other callers share it while the job is still running.
        var registeredTask = taskRegistry.GetOrAdd(taskIdentifier, async key =>
        {
            // The token reaches only the provider; the provided task is awaited below without it. Unwrap
            // hands on the provider's own failure or cancellation, so that it too releases the key.
            var task = asynchronousTaskProvider.GetValueAsync(cancellationToken).Unwrap();
            // Any failure is held back here so that the key is released whatever the outcome.
            try
            {
                await task;
            }
            catch
            {
                // The outcome is inspected below, after the registry entry is released.
            }
            // Removing the entry before rethrowing keeps a failed or cancelled run out of the
            // registry for later callers.
            taskRegistry.TryRemove(key, out _);

            if (task.IsFaulted)
            {
                // Same as the synchronous overload: awaiting callers get the AggregateException
                // itself, not its inner exception.
                throw task.Exception ?? throw new InvalidOperationException("Task faulted without exception.");
            }
            else if (task.IsCanceled)
            {
                throw new TaskCanceledException();
            }
        });
        if (registeredTask.IsCompleted)
        {
            // A job that ended before its task was stored could not release the key, so it is released here.
            taskRegistry.TryRemove(new KeyValuePair<string, Task>(taskIdentifier, registeredTask));
        }
        return registeredTask;
    }
}

/// <summary>
/// Provides functionality for managing task execution and ensuring single-instance execution for tasks with the same identifier.
/// </summary>
/// <typeparam name="TOutput">The output of the task.</typeparam>
public static class TaskAggregator<TOutput>
{
    /// <summary>
    /// Executes a task using the specified task provider and returns a task that represents the execution (synchronous only).
    /// Rethrows exceptions that occurred during the execution.
    /// </summary>
    /// <param name="taskProvider">The provider used to create and manage the task.</param>
    /// <param name="taskIdentifier">The unique identifier for the task to ensure single-instance execution.</param>
    /// <param name="taskRegistry">An immutable field used for storing tasks by their identifier.</param>
    /// <param name="cancellationToken">A token to cancel the task execution.</param>
    /// <returns>A <see cref="Task"/> representing the execution of the task.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="taskProvider"/>, <paramref name="taskIdentifier"/> or <paramref name="taskRegistry"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="taskIdentifier"/> is empty.</exception>
    public static Task<TOutput> ExecuteAsync(IProvider<Task<TOutput>> taskProvider, string taskIdentifier, ConcurrentDictionary<string, Task<TOutput>> taskRegistry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(taskProvider);
        ArgumentNullException.ThrowIfNull(taskIdentifier);
        ArgumentNullException.ThrowIfNull(taskRegistry);
        if (taskIdentifier.Length == 0)
        {
            throw new ArgumentException("taskIdentifier can't be empty.", nameof(taskIdentifier));
        }

        // Callers passing the same identifier wait, each with their own token, on the stored continuation
        // task and, on success, get the same result, so they share one job instead of each starting their own.
        var registeredTask = taskRegistry.GetOrAdd(taskIdentifier, key => taskProvider.GetValue()
            .ContinueWith(continuationTask =>
            {
                // The entry is removed before the outcome is rethrown, so a failed or cancelled
                // job is not handed to later callers, and the next call with this key starts a new
                // job.
                taskRegistry.TryRemove(key, out _);
                if (continuationTask.IsFaulted)
                {
                    // The whole AggregateException is thrown, so awaiting callers receive it
                    // rather than the inner exception. Exception is nullable, hence the fallback.
                    throw continuationTask.Exception ?? throw new InvalidOperationException("Task faulted without exception.");
                }
                else if (continuationTask.IsCanceled)
                {
                    // Callers see a fresh TaskCanceledException, which carries no details from the
                    // original cancellation.
                    throw new TaskCanceledException();
                }

                // Reached only after the task completed without fault or cancellation, so Result
                // returns at once without blocking.
                return continuationTask.Result;
            }));
        if (registeredTask.IsCompleted)
        {
            // A job that ended before its task was stored could not release the key, so it is released here.
            taskRegistry.TryRemove(new KeyValuePair<string, Task<TOutput>>(taskIdentifier, registeredTask));
        }
        return registeredTask.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Executes a task using the specified task provider and returns a task that represents the execution (ASYNCHRONOUS only).
    /// Rethrows exceptions that occurred during the execution.
    /// </summary>
    /// <param name="asynchronousTaskProvider">The provider used to create and manage the task.</param>
    /// <param name="taskIdentifier">The unique identifier for the task to ensure single-instance execution.</param>
    /// <param name="taskRegistry">An immutable field used for storing tasks by their identifier.</param>
    /// <param name="cancellationToken">A token to cancel the task execution.</param>
    /// <returns>A <see cref="Task"/> representing the execution of the task.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="asynchronousTaskProvider"/>, <paramref name="taskIdentifier"/> or <paramref name="taskRegistry"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="taskIdentifier"/> is empty.</exception>
    public static Task<TOutput> ExecuteAsync(Provider.Asynchronous.IProvider<Task<TOutput>> asynchronousTaskProvider, string taskIdentifier, ConcurrentDictionary<string, Task<TOutput>> taskRegistry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(asynchronousTaskProvider);
        ArgumentNullException.ThrowIfNull(taskIdentifier);
        ArgumentNullException.ThrowIfNull(taskRegistry);
        if (taskIdentifier.Length == 0)
        {
            throw new ArgumentException("taskIdentifier can't be empty.", nameof(taskIdentifier));
        }

        // The async lambda returns its task at its first await, and that task is what gets stored,
        // so other callers share it while the job is still running.
        var registeredTask = taskRegistry.GetOrAdd(taskIdentifier, async key =>
        {
            // The token reaches only the provider; the provided task is awaited below without it. Unwrap
            // hands on the provider's own failure or cancellation, so that it too releases the key.
            var task = asynchronousTaskProvider.GetValueAsync(cancellationToken).Unwrap();
            // Any failure is held back here so that the key is released whatever the outcome.
            try
            {
                await task;
            }
            catch
            {
                // The outcome is inspected below, after the registry entry is released.
            }
            // Removing the entry before rethrowing keeps a failed or cancelled run out of the
            // registry for later callers.
            taskRegistry.TryRemove(key, out _);

            if (task.IsFaulted)
            {
                throw task.Exception ?? throw new InvalidOperationException("Task faulted without exception.");
            }
            else if (task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            // The task has already finished successfully, so Result does not block.
            return task.Result;
        });
        if (registeredTask.IsCompleted)
        {
            // A job that ended before its task was stored could not release the key, so it is released here.
            taskRegistry.TryRemove(new KeyValuePair<string, Task<TOutput>>(taskIdentifier, registeredTask));
        }
        return registeredTask;
    }
}
