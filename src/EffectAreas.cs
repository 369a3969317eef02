using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Bring a relocated hall's fire and ward areas to where it now stands,
    /// make its pieces re-check whether they are inside a shield, and put
    /// shield domes back over their generators.
    /// </summary>
    internal static class EffectAreas
    {
        // Re-register the burning and no-monster areas under a game object
        // from their colliders' current bounds.
        internal static int Refresh(GameObject go)
        {
            if (go == null) return 0;
            int n = 0;
            foreach (EffectArea area in go.GetComponentsInChildren<EffectArea>(true))
            {
                if (area == null || area.m_collider == null) continue;

                // The old entry is removed by its stored key, and a new one is added only if that
                // removal succeeded, so an area that was never registered is not registered here.
                if ((area.m_type & EffectArea.Type.Burning) != 0 &&
                    EffectArea.s_BurningAreas.Remove(area.burnCloseToArea))
                {
                    Bounds bounds = area.m_collider.bounds;
                    // Expand grows the size by the amount given, so a 2m cube becomes 2.25m
                    // across, 0.125m on each side.
                    bounds.Expand(new Vector3(0.25f, 0.25f, 0.25f));
                    area.burnCloseToArea = new KeyValuePair<Bounds, EffectArea>(bounds, area);
                    EffectArea.s_BurningAreas.Add(area.burnCloseToArea);
                    n++;
                }

                // No-monster areas sit in two lists, but only the first one is counted in n.
                if ((area.m_type & EffectArea.Type.NoMonsters) != 0)
                {
                    if (EffectArea.s_noMonsterAreas.Remove(area.noMonsterArea))
                    {
                        Bounds bounds = area.m_collider.bounds;
                        area.noMonsterArea = new KeyValuePair<Bounds, EffectArea>(bounds, area);
                        EffectArea.s_noMonsterAreas.Add(area.noMonsterArea);
                        n++;
                    }
                    if (EffectArea.s_noMonsterCloseToAreas.Remove(area.noMonsterCloseToArea))
                    {
                        Bounds bounds = area.m_collider.bounds;
                        // Adds 15m to the size on each axis, which is 7.5m beyond every face.
                        bounds.Expand(new Vector3(15f, 15f, 15f));
                        area.noMonsterCloseToArea = new KeyValuePair<Bounds, EffectArea>(bounds, area);
                        EffectArea.s_noMonsterCloseToAreas.Add(area.noMonsterCloseToArea);
                    }
                }
            }
            return n;
        }

        // Clear the cached "inside a shield" answer on every piece under the
        // object so it is checked again.
        private static int Unshield(GameObject go)
        {
            if (go == null) return 0;
            int n = 0;
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (w == null) continue;
                w.m_shieldChangeID = 0;
                n++;
            }
            return n;
        }

        // Move each shield dome under the object back onto its own generator.
        private static int Recentre(GameObject go)
        {
            if (go == null) return 0;
            int n = 0;
            foreach (ShieldGenerator g in go.GetComponentsInChildren<ShieldGenerator>(true))
            {
                if (g == null || g.m_shieldDome == null) continue;
                Vector3 at = g.transform.position;
                // Domes already within 0.05m of their generator are left alone and not counted.
                if (Vector3.Distance(g.m_shieldDome.transform.position, at) < 0.05f) continue;
                g.m_shieldDome.transform.position = at;
                // Bounce an active dome so it refreshes at its new position.
                if (g.m_shieldDome.activeSelf) { g.m_shieldDome.SetActive(false); g.m_shieldDome.SetActive(true); }
                n++;
            }
            return n;
        }

        internal static void RefreshHall(string hallId)
        {
            if (string.IsNullOrEmpty(hallId)) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // Collider bounds are read in Refresh, so the moved transforms are synced to physics
            // first; otherwise the old bounds would be registered again.
            Physics.SyncTransforms();

            int regs = 0;
            int reveals = 0;
            int shields = 0;
            // Only live instances are visited; pieces of the hall in unloaded zones are not
            // refreshed.
            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
            {
                ZDO zdo = kv.Key;
                ZNetView nv = kv.Value;
                if (zdo == null || nv == null || !nv.IsValid()) continue;
                if (zdo.GetString("LH_host", "") != hallId) continue;
                GameObject go = nv.gameObject;
                regs += Refresh(go);
                reveals += Unshield(go);
                shields += Recentre(go);
            }

            if (regs > 0) Plugin.Log.LogInfo("Re-registered " + regs + " fire/ward area(s) at the new location.");
            if (reveals > 0) Plugin.Debug("Made " + reveals + " piece(s) re-check whether they are inside a shield.");
            if (shields > 0) Plugin.Log.LogInfo("Put " + shields + " shield dome(s) back over their generator.");
        }
    }
}
