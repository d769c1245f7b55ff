namespace BravaVex.Core.Client;

/// <summary>
/// Severity of an activity entry, listed from least to most severe.
/// </summary>
public enum ActivityKind
{
    /// <summary>Your own action: kept in the log, not announced.</summary>
    You,
    Info,
    Warning,
    Error,
}
