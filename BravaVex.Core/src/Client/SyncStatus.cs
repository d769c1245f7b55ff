/*
 * Stages a sync connection goes through, from connecting to ended.
 */
namespace BravaVex.Core.Client;

public enum SyncStatus
{
    Connecting,
    Joining,
    Live,
    Reconnecting,
    Ended,
}
