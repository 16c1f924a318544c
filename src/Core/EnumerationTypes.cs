namespace Cordyceps.Core;

/// <summary>Whether a node's bridge has been reported live.</summary>
public enum UiLiveness
{
    /// <summary>The bridge has not been seen this session.</summary>
    Unknown,
    /// <summary>Seen, and it answered.</summary>
    Responsive,
    /// <summary>Seen, and it did not answer.</summary>
    Blocked,
}

/// <summary>How a script's stored source is written.</summary>
public enum ScriptSourceWriteMethod
{
    None,
    /// <summary>A set-source method that takes the source as a string.</summary>
    SetSourceMethod,
    /// <summary>A code property that takes the source as a string.</summary>
    CodeProperty
}

/// <summary>How to resolve a structural clash between two incoming data trees.</summary>
public enum DataMappingChoice
{
    None,
    /// <summary>Flatten the tree: drop its current structure and line up item by item.</summary>
    Flatten,
    /// <summary>Graft the tree: split each incoming branch into its own sub-branch.</summary>
    Graft
}
