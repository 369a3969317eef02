using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LeviathanHall;

// The sea life that grows on the leviathan, as chop-down trees.

internal static class Growth
{
    // What has been cleared, on the Leviathan, across restarts.
    internal const string ClearedKey = "LH_cleared";

    // How much it takes to bring one down.
    internal const float Health = 80f;

    // The Leviathan's children are described once, the first time it is seen.
    private static bool _described;

    // Words in a child's name that mark it as growth.
    private static readonly string[] Growthy =
    {
        "tree", "fir", "pine", "birch", "beech", "oak",
        "bush", "shrub", "sapling", "stub",
    };

    // Bring a visit in — clear what has been cleared, give the rest a handler.
    internal static void Prepare(Leviathan lev)
    {
        // A missing or invalid view does nothing, so the cleared list is applied only once the
        // Leviathan is networked.
        if (lev == null) return;
        var nview = lev.m_nview;
        if (nview == null || !nview.IsValid()) return;

        var trees = Trees(lev);
        if (trees.Count == 0) return;
        var gone = Cleared(nview.GetZDO());
        for (int i = 0; i < trees.Count; i++)
        {
            var go = trees[i];
            // A cleared tree is only deactivated, never destroyed, so it still counts in Trees and
            // the indices after it do not shift.
            if (gone.Contains(i))
            {
                if (go.activeSelf) go.SetActive(false);
                continue;
            }
            // Any growth not in the cleared set is switched back on, so the stored list alone
            // decides what shows.
            if (!go.activeSelf) go.SetActive(true);
            var ct = go.GetComponent<ClearableTree>();
            // An existing handler is reused, and Bind does not reset its health, so damage already
            // dealt stays while the component lives.
            if (ct == null) ct = go.AddComponent<ClearableTree>();
            ct.Bind(lev, i);
        }
    }

    // Which of this Leviathan's children are growth, by name.
    internal static List<GameObject> Trees(Leviathan lev)
    {
        var result = new List<GameObject>();
        if (lev == null) return result;
        Describe(lev);

        // The true argument includes inactive children, so deactivated (cleared) growth keeps its
        // place in the sorted list.
        foreach (var t in lev.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t.gameObject == lev.gameObject) continue;
            var low = (t.name ?? "").ToLowerInvariant();
            bool growthy = false;
            foreach (var word in Growthy)
                if (low.Contains(word)) { growthy = true; break; }
            if (!growthy) continue;

            // Already part of some other growth — taking the parent takes the
            // rest with it.
            bool nested = false;
            // The walk stops at the Leviathan's own transform, so its name is never tested against
            // the growth words.
            for (var p = t.parent; p != null && p != lev.transform; p = p.parent)
            {
                var pl = (p.name ?? "").ToLowerInvariant();
                foreach (var word in Growthy)
                    if (pl.Contains(word)) { nested = true; break; }
                if (nested) break;
            }
            if (nested) continue;

            result.Add(t.gameObject);
        }

        // Sorted by where it sits, so an index names the same tree every visit —
        // the list is built from GetComponentsInChildren, which gives no order
        // it could be relied on for.
        result.Sort((a, b) =>
            string.CompareOrdinal(Path(a.transform), Path(b.transform)));
        return result;
    }

    // The position of a transform within the hierarchy — its child names, so two
    // runs of the same model give the same path. Instance IDs would not.
    private static string Path(Transform t)
    {
        var s = new StringBuilder(t.name);
        for (var p = t.parent; p != null; p = p.parent)
            s.Insert(0, p.name + "/");
        return s.ToString();
    }

    private static void Describe(Leviathan lev)
    {
        if (_described) return;
        // Set before the Verbose check, so the description happens once per process, for the first
        // Leviathan only, even with logging off.
        _described = true;
        if (Plugin.Verbose == null || !Plugin.Verbose.Value) return;
        foreach (var t in lev.GetComponentsInChildren<Transform>(true))
            if (t != null && t.parent == lev.transform)
                Plugin.Log.LogInfo($"Leviathan child: '{t.name}'");
    }

    // The growth already cleared, by index, as stored on the Leviathan.
    internal static HashSet<int> Cleared(ZDO zdo)
    {
        var result = new HashSet<int>();
        if (zdo == null) return result;
        var s = zdo.GetString(ClearedKey, "");
        if (string.IsNullOrEmpty(s)) return result;
        // Parts that fail to parse are skipped, e.g. "0,x,7" gives {0, 7}.
        foreach (var part in s.Split(','))
            if (int.TryParse(part, out var i)) result.Add(i);
        return result;
    }

    // Note one removal against the Leviathan.
    internal static void Remember(Leviathan lev, int index)
    {
        var nview = lev != null ? lev.m_nview : null;
        if (nview == null || !nview.IsValid()) return;

        // Ownership is claimed before the write so this peer holds the ZDO it changes.
        nview.ClaimOwnership();
        var zdo = nview.GetZDO();
        if (zdo == null) return;

        var gone = Cleared(zdo);
        // A repeat index leaves the stored string untouched.
        if (!gone.Add(index)) return;

        var order = new List<int>(gone);
        // Sorted so the same set always writes the same string, e.g. {7, 0, 3} becomes "0,3,7".
        order.Sort();
        var sb = new StringBuilder();
        for (int i = 0; i < order.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(order[i]);
        }
        zdo.Set(ClearedKey, sb.ToString());
        Plugin.Log.LogInfo($"Cleared growth {index} from the leviathan " +
                           $"({order.Count} gone).");
    }
}

// One growth on the Leviathan's back.
internal class ClearableTree : MonoBehaviour, IDestructible, Hoverable
{
    private Leviathan _lev;
    private int _index = -1;
    private float _health = Growth.Health;

    internal void Bind(Leviathan lev, int index)
    {
        _lev = lev;
        _index = index;
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        // Hits are ignored until Bind has given a real index.
        if (_lev == null || _index < 0) return;
        if (hit == null) return;
        _health -= hit.GetTotalDamage();
        // With 80 health, hits of 45 and 45 leave -10, and the second hit clears it.
        if (_health > 0f) return;
        Growth.Remember(_lev, _index);
        // Deactivated rather than destroyed, matching how Prepare hides cleared growth.
        gameObject.SetActive(false);
    }

    public string GetHoverText()
    {
        if (_lev == null) return "";
        return Localization.instance.Localize(
            "Growth on the leviathan's back\n[<color=yellow><b>chop</b></color>] to clear it");
    }

    public string GetHoverName() => "Growth";
    public float GetHoverOffset() => 2f;
}
