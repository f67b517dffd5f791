namespace Provider.Asynchronous;

/// <summary>
/// Provides a value asynchronously on request; implemented by the caller of <c>TaskAggregator</c>.
/// </summary>
/// <typeparam name="T">The type of the provided value.</typeparam>
public interface IProvider<T>
{
    /// <summary>
    /// Gets the value asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel getting the value.</param>
    /// <returns>A <see cref="Task{TResult}"/> that yields the provided value.</returns>
    Task<T> GetValueAsync(CancellationToken cancellationToken);
}
