using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>
/// Hierarchy math for the account-group tree. Every query here takes the whole (small) group
/// list and works in memory: the tree is tiny, and keeping the structural logic pure is what
/// lets it be unit-tested without a database.
/// </summary>
public static class GroupTree
{
    // Depth guard for cyclic data: the DB is hand-editable, so never walk without a bound.
    internal const int MaxDepth = 32;

    /// <summary>
    /// Depth-first flatten with <c>Level</c>/<c>Path</c> filled in — the order the group-selection
    /// dialog renders its indented list. Orphans (parent deleted) and cycles are promoted to
    /// top level rather than dropped, so they stay visible and reassignable.
    /// </summary>
    public static List<AccountGroup> Arrange(IEnumerable<AccountGroup> groups)
    {
        var all = groups.ToList();
        // Ids must be unique; a duplicate makes ToDictionary throw.
        var byId = all.ToDictionary(g => g.Id);

        var children = all
            .Where(g => g.ParentId is { } pid && byId.ContainsKey(pid))
            .GroupBy(g => g.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList());

        var roots = all
            .Where(g => g.ParentId is not { } pid || !byId.ContainsKey(pid) || pid == g.Id)
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToList();

        var ordered = new List<AccountGroup>(all.Count);
        var seen = new HashSet<long>();

        void Walk(AccountGroup group, int level, string path, string rootName)
        {
            // The seen check runs before any field is written, so a group on a cycle keeps the
            // values from its first visit.
            if (level > MaxDepth || !seen.Add(group.Id))
                return; // cycle / depth guard

            group.Level = level;
            // A root "Bilan" with child "Actif" gives the child the path "Bilan : Actif".
            group.Path = path.Length == 0 ? group.Name : path + " : " + group.Name;
            // Roots pass an empty rootName, so every descendant inherits the name of the root it
            // was reached from.
            group.RootName = rootName.Length == 0 ? group.Name : rootName;
            ordered.Add(group);

            if (children.TryGetValue(group.Id, out var kids))
                foreach (var child in kids)
                    Walk(child, level + 1, group.Path, group.RootName);
        }

        foreach (var root in roots)
            Walk(root, 0, "", "");

        // Anything still unseen is part of a cycle unreachable from a root: show it flat at top.
        foreach (var g in all.Where(g => !seen.Contains(g.Id)))
        {
            // These get the same values a real root would, so display code needs no special case.
            g.Level = 0;
            g.Path = g.Name;
            g.RootName = g.Name;
            ordered.Add(g);
        }

        return ordered;
    }

    /// <summary>
    /// Maps each group id to its chart root: the topmost reachable ancestor. A group whose parent
    /// is missing — chart not yet imported, or parent deleted — is its own root. Cycles are cut at
    /// the depth guard.
    /// </summary>
    public static Dictionary<long, AccountGroup> RootOf(IEnumerable<AccountGroup> groups)
    {
        var all = groups.ToList();
        var byId = all.ToDictionary(g => g.Id);
        var roots = new Dictionary<long, AccountGroup>(all.Count);

        foreach (var group in all)
        {
            var current = group;
            // After MaxDepth hops on a cycle, whichever group was reached is taken as the root.
            for (var depth = 0; depth < MaxDepth; depth++)
            {
                // Stops at a missing parent or a self-parent, so such a group maps to itself.
                if (current.ParentId is not { } pid || !byId.TryGetValue(pid, out var parent) || parent.Id == current.Id)
                    break;
                current = parent;
            }
            roots[group.Id] = current;
        }
        return roots;
    }

    /// <summary>
    /// The given groups plus everything nested under them — the accounts of a node in the group
    /// tree, so a node is always totalled against its whole subtree.
    /// </summary>
    public static HashSet<long> WithDescendants(IEnumerable<AccountGroup> groups, params long[] rootIds)
    {
        // Children of a missing parent are still indexed, but they are reached only if that
        // missing id is itself requested.
        var childrenOf = groups
            .Where(g => g.ParentId is not null)
            .GroupBy(g => g.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

        var result = new HashSet<long>();
        // An empty rootIds gives an empty set.
        var queue = new Queue<long>(rootIds);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // A node reached twice is expanded only once, so cycles, shared ids and repeated root
            // ids all terminate and appear once in the result.
            if (!result.Add(id)) continue; // cycle guard
            if (childrenOf.TryGetValue(id, out var kids))
                foreach (var kid in kids) queue.Enqueue(kid);
        }
        return result;
    }

    /// <summary>
    /// Ids of every group whose full path (<c>Bilan : Actif : Bancaire</c>) contains one of the
    /// query tokens, ignoring case.
    /// </summary>
    public static HashSet<long> MatchingPath(IEnumerable<AccountGroup> groups, string[] tokens)
    {
        // Arrange writes Level, Path and RootName onto the passed group objects, so matching here
        // also refreshes those fields for callers.
        var matching = Arrange(groups).Where(g => tokens.Any(t => g.Path.Contains(t, StringComparison.OrdinalIgnoreCase)));
        var ids = new HashSet<long>();
        foreach (var id in matching.Select(g => g.Id)) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// True when setting <paramref name="groupId"/>'s parent to <paramref name="parentId"/> would
    /// create a cycle, i.e. the proposed parent is the group itself or one of its own descendants.
    /// </summary>
    public static bool WouldLoop(IEnumerable<AccountGroup> groups, long groupId, long? parentId)
        => parentId is { } p && (p == groupId || WithDescendants(groups, groupId).Contains(p));
}
