/*
 * Byte codes giving a rejection's reason: InUse is 1, HasDependents 2.
 */
namespace BravaVex.Core.Protocol;

public enum RejectReason : byte { InUse = 1, HasDependents }
