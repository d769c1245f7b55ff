namespace BravaVex.Core.Client;

/// <summary>What an adapter did with one remote change.</summary>
public enum ApplyResult
{
    /// <summary>Written onto the record.</summary>
    Applied,

    /// <summary>Nothing to do: it was already in that state.</summary>
    Skipped,

    /// <summary>
    /// An edit met a local change that would have been erased, and the edit was refused.
    /// Distinct from <see cref="Skipped"/>.
    /// </summary>
    KeptLocal,

    /// <summary>The change couldn't be written; the record is left as it was.</summary>
    Failed,

    /// <summary>Not written yet (a deletion the document refused for now): applied again on a later tick.</summary>
    DeferredRetry,
}
