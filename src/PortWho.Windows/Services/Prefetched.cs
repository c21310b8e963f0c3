/*
 * A value loaded on the thread pool from the moment it is built, so that slow lookups, such as the
 * service map and the process-name snapshot, overlap with the port-table reads.
 */
namespace PortWho.Windows.Services;

/// <summary>
/// Starts <c>load</c> at construction; <see cref="Value"/> waits for it.
/// </summary>
internal sealed class Prefetched<T>
{
    private readonly Task<T> _load;

    internal Prefetched(Func<T> load)
    {
        _load = Task.Run(load);
    }

    /// <summary>
    /// The loaded value. A failed load rethrows its own exception, not an AggregateException.
    /// </summary>
    internal T Value => _load.GetAwaiter().GetResult();
}
