using System.Collections.Generic;
using BravaVex.Core.Protocol;

namespace BravaVex.Core.Client;

/// <summary>
/// Reads and writes the local document, and nothing else. Knows no protocol and no sockets.
/// </summary>
public interface IDocumentAdapter
{
    /// <summary>The local state of one record.</summary>
    LocalRecord Read(RecordKey key);

    /// <summary>Every key present locally, for the join snapshot.</summary>
    IReadOnlyList<RecordKey> EnumerateKeys();

    /// <summary>Writes a remote change onto the local record.</summary>
    ApplyResult Apply(Change change);

    /// <summary>Bracket the applying of remote changes.</summary>
    void BeginApply();
    /// <summary>
    /// Each BeginApply pairs with one EndApply, and every remote Apply call falls between the two.
    /// </summary>
    void EndApply();
}
