/*
 * The plug-in's hold on Grasshopper's UI thread: made on that thread when the server starts, it runs
 * a tool's work there and hands back the result, and tells SolverState when a call waits and arrives.
 */
using Cordyceps.Core;

namespace Cordyceps.Tools;

public sealed class GrasshopperContext
{
    private readonly SynchronizationContext _ui;

    /// <summary>Call on the UI thread: the context captured here is where the tools' work runs.</summary>
    public GrasshopperContext()
    {
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public T ExecuteOnUiThread<T>(Func<T> work)
    {
        T result = default;
        Exception failure = null;
        SolverState.Shared.Waiting();
        _ui.Send(_ =>
        {
            SolverState.Shared.Arrived();
            try { result = work(); }
            catch (Exception error) { failure = error; }
        }, null);
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
}

/// <summary>What the solver and the UI thread are doing, as the tools need it before they touch the canvas.</summary>
public sealed class SolverState
{
    /// <summary>A marshalled call that waited longer than this found the UI thread held by a modal dialog.</summary>
    public static readonly TimeSpan BlockedAfter = TimeSpan.FromSeconds(5);

    public static SolverState Shared { get; } = new SolverState();

    private readonly object _lock = new();
    private Grasshopper.Kernel.GH_Document _watched;
    private bool _solving;
    private UiLiveness _ui = UiLiveness.Unknown;
    private DateTime? _waitingSince;

    /// <summary>Follows the solutions of <paramref name="doc"/>, the active document.</summary>
    public void Watch(Grasshopper.Kernel.GH_Document doc)
    {
        lock (_lock)
        {
            if (ReferenceEquals(doc, _watched)) return;
            if (_watched != null) { _watched.SolutionStart -= OnStart; _watched.SolutionEnd -= OnEnd; }
            _watched = doc;
            _solving = false;
            if (doc != null) { doc.SolutionStart += OnStart; doc.SolutionEnd += OnEnd; }
        }
    }

    private void OnStart(object sender, EventArgs e) { lock (_lock) _solving = true; }
    private void OnEnd(object sender, EventArgs e) { lock (_lock) _solving = false; }

    /// <summary>A call is being marshalled to the UI thread.</summary>
    internal void Waiting()
    {
        lock (_lock) _waitingSince ??= DateTime.UtcNow;
    }

    /// <summary>The marshalled call reached the UI thread: it answers again.</summary>
    internal void Arrived()
    {
        lock (_lock) { _waitingSince = null; _ui = UiLiveness.Responsive; }
    }

    public Snapshot Derive()
    {
        lock (_lock)
        {
            if (_waitingSince != null && DateTime.UtcNow - _waitingSince > BlockedAfter) _ui = UiLiveness.Blocked;
            return new Snapshot(_solving, _ui == UiLiveness.Blocked);
        }
    }

    public sealed record Snapshot(bool Solving, bool ModalInferred);
}

public static class StatusEnvelope
{
    public static string BusyResult(SolverState.Snapshot snapshot) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            success = false,
            error = snapshot.ModalInferred
                ? "Grasshopper is busy: a dialog seems to be open in Grasshopper and holds its window. Nothing was changed; close it and try again"
                : "Grasshopper is busy solving. Nothing was changed; try again when the solve finishes",
        });
}
