namespace Cordyceps.Core;

/// <summary>Where the editor's bridge server is in its life, as both sides of the wire see it.</summary>
public enum ServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Failed,
}
