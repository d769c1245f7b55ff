namespace BravaVex.Core.Client;

/// <summary>
/// Severity of an activity entry, listed from least to most severe.
/// </summary>
public enum ActivityKind
{
    Info,
    Warning,
    Error,
}
