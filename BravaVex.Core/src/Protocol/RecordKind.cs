/*
 * Byte codes for the kinds of document record, numbered from 1.
 */
namespace BravaVex.Core.Protocol;

public enum RecordKind : byte
{
    DocumentSettings = 1,
    Layer,
    BlockDefinition,
    Object,
    PlugInData,
    Layout,
    AnnotationStyle,
    Linetype,
    HatchPattern,
}
