/*
 * Serialises callers through a one-slot semaphore: Run waits up to the timeout, throws
 * DocumentBusyException if the slot stays taken, and releases in finally even when the body
 * throws.
 */
namespace Cordyceps.Core;

/// <summary>
/// Per-document gate that serialises query reads and command mutations, one at a time.
/// Acquiring the lock does not marshal to the UI thread.
/// Timeout exhaustion throws <see cref="DocumentBusyException"/>.
/// </summary>
public sealed class DocumentLock
{
    public DocumentLock(TimeSpan timeout) => _timeout = timeout;

    /// <summary>Wait up to the configured timeout for the lock and then run the body.</summary>
    public T Run<T>(Func<T> body)
    {
        if (!_mutex.Wait(_timeout))
            throw new DocumentBusyException(_timeout);
        try { return body(); }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// The semaphore is not reentrant, so calling Run from inside a body on the same lock waits out
    /// the timeout and throws.
    /// </summary>
    public void Run(Action body)
        => Run<object>(() => { body(); return null!; });

    private readonly TimeSpan _timeout;
    private readonly SemaphoreSlim _mutex = new(1, 1);
}
