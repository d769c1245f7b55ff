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
}
