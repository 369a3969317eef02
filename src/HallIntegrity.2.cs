using System;
using UnityEngine;

namespace LeviathanHall
{
    /// <summary>
    /// Nothing in a hall should ever be far from where the hall wants it. The
    /// only honest defence is to put an object back wherever it turns up,
    /// whatever moved it.
    /// </summary>
    internal static class HallIntegrity
    {
        /// <summary>Half a metre.</summary>
        private const float Tolerance = 0.5f;

        /// <summary>
        /// How long after the world is up before anything is judged.
        /// </summary>
        private const float Settle = 3f;

        private static float _next;
        private static bool _described;
        private static float _worldUp = -1f;

        /// <summary>Server only. Cheap enough to call every frame.</summary>
        internal static void Tick()
        {
            if (Plugin.Verify == null || !Plugin.Verify.Value) return;
            // The timer is advanced before every other check, so even with no world this runs at
            // most once every 5 s.
            if (Time.time < _next) return;
            _next = Time.time + 5f;

            if (ZNet.instance == null)
            {
                // Leaving the world resets the settle clock and the snapshot, so the next world
                // gets both again.
                _worldUp = -1f;
                _described = false;
                return;
            }

            if (!ZNet.instance.IsServer()) return;
            // The clock starts at the first server tick. With 5 s between ticks, a world up at
            // t=100 is first judged at t=105.
            if (_worldUp < 0f) _worldUp = Time.time;
            if (Time.time - _worldUp < Settle) return;

            // The snapshot is taken before any correction, so it shows the halls as found.
            if (!_described)
            {
                _described = true;
                Describe();
            }

            if (ZDOMan.instance == null) return;

            foreach (var lev in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                if (lev == null || !LeviathanAnchor.IsAnchored(lev)) continue;
                var hostZdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                if (hostZdo == null) continue;
                var id = Hall.GetId(hostZdo);
                if (string.IsNullOrEmpty(id)) continue;
                Check(id, hostZdo);
            }
        }

        /// <summary>Server only. Checks one hall immediately.</summary>
        internal static void CheckNow(string hall)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null || string.IsNullOrEmpty(hall)) return;
            var host = Hall.FindHostZdo(hall);
            if (host != null) Check(hall, host);
        }

        /// <summary>
        /// Puts back every structure of one hall that sits further than the
        /// tolerance from where it belongs.
        /// </summary>
        private static void Check(string hall, ZDO host)
        {
            int corrected = 0;
            foreach (var zdo in Hall.Members(hall, host.m_uid))
            {
                // Structures only — anything else carries no expected
                // position worth testing.
                if (NotAStructure(zdo)) continue;
                // Objects that physics is moving are skipped.
                if (IsFalling(zdo)) continue;

                if (!Hall.TryExpected(zdo, host, out var expected, out var rot))
                {
                    // No recorded offset means nothing to restore it to.
                    continue;
                }

                var actual = zdo.GetPosition();
                var drift = Vector3.Distance(actual, expected);
                // A drift of 0.5 m stays put; 0.51 m is moved.
                if (drift <= Tolerance) continue;

                var name = Name(zdo);

                // This is only tested once drift exceeds the tolerance. A bad record on a piece
                // still in place is left alone. A re-recorded piece is not moved on this pass.
                if (!Hall.OffsetLooksSane(zdo))
                {
                    // A record with no home in it — measured against a host that
                    // was not there — is not evidence of anywhere. Worse than no
                    // record at all: it drags a whole hall somewhere across the
                    // sea, and then every piece measured against that reads as
                    // out of place.
                    Plugin.Log.LogWarning(
                        $"Hall {hall.Substring(0, 8)}: '{name}' has an impossible home offset " +
                        $"— re-recording from where it actually is.");
                    Hall.RecordOffset(zdo, host);
                    continue;
                }

                Plugin.Log.LogWarning(
                    $"Hall {hall.Substring(0, 8)}: '{name}' was {drift:0.0}m from where it " +
                    $"belongs — putting it back.");
                Hall.MoveZdo(zdo, expected, rot);
                corrected++;
            }

            if (corrected > 0)
                Plugin.Log.LogWarning($"Hall {hall.Substring(0, 8)}: corrected {corrected} piece(s).");
        }

        /// <summary>
        /// Whether the object's prefab has no WearNTear, i.e. is not a
        /// structure.
        /// </summary>
        private static bool NotAStructure(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            // With no scene or no known prefab, the object counts as a structure and is still
            // checked.
            if (scene == null) return false;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null) return false;
            return prefab.GetComponent<WearNTear>() == null;
        }

        /// <summary>
        /// Whether the loaded instance has a non-kinematic rigidbody.
        /// </summary>
        private static bool IsFalling(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return false;
            var view = scene.FindInstance(zdo);
            // An object that is not loaded counts as not falling.
            if (view == null) return false;
            var rb = view.GetComponentInChildren<Rigidbody>();
            return rb != null && !rb.isKinematic;
        }

        /// <summary>
        /// A once-per-world snapshot of every anchored hall: its members,
        /// portals, misplaced and unrecorded structures. It alters nothing.
        /// </summary>
        private static void Describe()
        {
            foreach (var lev in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                if (lev == null || !LeviathanAnchor.IsAnchored(lev)) continue;
                var hostZdo = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                if (hostZdo == null) continue;
                var id = Hall.GetId(hostZdo);
                if (string.IsNullOrEmpty(id)) continue;

                var members = Hall.Members(id, hostZdo.m_uid);
                int misplaced = 0, unplaced = 0, portals = 0;
                float worst = 0f;
                foreach (var z in members)
                {
                    if (NotAStructure(z)) continue;
                    // This is a case-sensitive match on the lowercase text "portal".
                    if (Name(z).Contains("portal")) portals++;

                    // Members with no offset are counted as unrecorded, never as misplaced.
                    if (!Hall.TryExpected(z, hostZdo, out var expected, out _))
                    {
                        unplaced++;
                        continue;
                    }

                    var drift = Vector3.Distance(z.GetPosition(), expected);
                    if (drift > Tolerance)
                    {
                        misplaced++;
                        worst = Mathf.Max(worst, drift);
                    }
                }

                Plugin.Log.LogInfo(
                    $"STATE hall={id.Substring(0, 8)} at {hostZdo.GetPosition()} " +
                    $"members={members.Count} portals={portals} " +
                    $"misplaced={misplaced} worst={worst:0.0}m unrecorded={unplaced}");
            }
        }

        private static string Name(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            // Falls back to the prefab hash printed as a number.
            if (scene == null) return zdo.GetPrefab().ToString();
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            return prefab != null ? Utils.GetPrefabName(prefab) : zdo.GetPrefab().ToString();
        }
    }
}
