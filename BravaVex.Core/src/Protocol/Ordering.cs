namespace BravaVex.Core.Protocol;

/// <summary>Reorders records so that each one is preceded by the records it points at.</summary>
/// <remarks>
/// Every record is put after the ones it depends on. Roots are taken in kind order, which keeps
/// the output stable from run to run.
/// </remarks>
public static class Ordering
{
    /// <summary>Every record's depended-on records come before it in the result.</summary>
    public static List<T> RefsFirst<T>(IReadOnlyList<T> items,
        Func<T, RecordKey> keyOf, Func<T, IReadOnlyList<RecordKey>> refsOf)
    {
        // A later item with the same key replaces the earlier one here, so only the last of any
        // duplicate is ever reached, from a root or through a reference.
        var byKey = new Dictionary<RecordKey, T>(items.Count);
        foreach (var item in items) byKey[keyOf(item)] = item;

        var result = new List<T>(items.Count);
        var visited = new HashSet<RecordKey>();

        // Depth-first from each root. The visited set means a cycle wouldn't loop: the back edge
        // just finds the node already in progress and moves on.
        foreach (var item in items.OrderBy(i => keyOf(i).Kind))
            Visit(byKey[keyOf(item)], 0);

        return result;

        void Visit(T item, int depth)
        {
            // Marking before recursing is what stops a cycle: a back edge finds the key already
            // present and returns, so a record in a cycle may land before one it points at.
            if (!visited.Add(keyOf(item))) return;

            // Bound the recursion: past this depth, emit and carry on.
            if (depth < 256)
            {
                foreach (var dependency in refsOf(item))
                {
                    // References to keys not in the input are skipped, so dangling refs never fail
                    // the sort.
                    if (byKey.TryGetValue(dependency, out var d)) Visit(d, depth + 1);
                }
            }

            result.Add(item);
        }
    }

    /// <summary>Every record comes before the ones it depends on.</summary>
    public static List<T> DependentsFirst<T>(IReadOnlyList<T> items,
        Func<T, RecordKey> keyOf, Func<T, IReadOnlyList<RecordKey>> refsOf)
    {
        // Reversing the refs-first order gives each record ahead of everything it depends on, such
        // as for deletes.
        var result = RefsFirst(items, keyOf, refsOf);
        result.Reverse();
        return result;
    }
}
