namespace Cordyceps.Core;

/// <summary>Thrown by <see cref="DocumentLock"/> when another call holds the document past the timeout.</summary>
public sealed class DocumentBusyException : Exception
{
    public DocumentBusyException(TimeSpan timeout)
        : base($"Grasshopper is busy with another call (waited {timeout.TotalSeconds:0.#} s); nothing was changed. Try again")
    {
        Timeout = timeout;
    }

    public TimeSpan Timeout { get; }
}
