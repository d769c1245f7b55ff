namespace BravaVex.Core.Client;

/// <summary>
/// Picked by whether the session already holds records when this client joins.
/// </summary>
public enum JoinMode
{
    /// <summary>Empty session: offer the document's own records in an atomic block.</summary>
    Seed,

    /// <summary>Non-empty session: wait for the relay's snapshot, then adopt it whole.</summary>
    Adopt,
}
