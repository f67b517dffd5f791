namespace Provider;

/// <summary>
/// Provides a value on request; implemented by the caller of <c>TaskAggregator</c>.
/// </summary>
/// <typeparam name="T">The type of the provided value.</typeparam>
public interface IProvider<T>
{
    /// <summary>
    /// Gets the value synchronously.
    /// </summary>
    /// <returns>The provided value.</returns>
    T GetValue();
}
