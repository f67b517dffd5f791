using Provider;
using System.Collections.Concurrent;
using TaskOptimization;

var provider = new AnswerProvider();
var registry = new ConcurrentDictionary<string, Task<int>>();

// Three callers ask for the same identifier at once and share one run.
var results = await Task.WhenAll(Enumerable.Range(0, 3)
    .Select(_ => TaskAggregator<int>.ExecuteAsync(provider, "answer", registry, CancellationToken.None)));

for (var caller = 0; caller < results.Length; caller++)
{
    Console.WriteLine($"Caller {caller + 1} got {results[caller]}.");
}
Console.WriteLine($"The provider ran {provider.Runs} time(s).");

/// <summary>
/// Provides a task that computes a value, counting how often it is asked for one.
/// </summary>
internal sealed class AnswerProvider : IProvider<Task<int>>
{
    private int runs;

    /// <summary>
    /// Gets how many times the provider ran.
    /// </summary>
    public int Runs => runs;

    /// <inheritdoc />
    public Task<int> GetValue()
    {
        Interlocked.Increment(ref runs);
        return Task.Run(async () =>
        {
            await Task.Delay(100);
            return 6 * 7;
        });
    }
}
