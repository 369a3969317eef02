/*
 * On the server, puts hall members that have drifted from their recorded place back where they
 * belong. Tick is meant to be called repeatedly. It does work only when Verify is on, at most
 * every 5 seconds, on the server, and after a world has been up for the settle time. It logs a
 * one-time summary of each hall via Describe, then runs Check for every loaded anchored host.
 * Check compares each member's position with the target from Hall.TryExpected and moves it with
 * Hall.MoveZdo when it is beyond tolerance. Non-structures, physics-driven pieces and members with
 * no recorded offset are skipped. CheckNow runs the same check for one hall on demand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanHall
{
    internal static class HallIntegrity
    {
        /// <summary>How far off it may sit before it is put back. Generous: this corrects drift, not placement.</summary>
        private const float Tolerance = 0.5f;

        /// <summary>How long a new world gets to settle before the hall is judged.</summary>
        private const float Settle = 3f;

        /// <summary>
        /// The Time.time at or after which Tick next does any work.
        /// </summary>
        private static float _next;

        /// <summary>Each hall is described once, at the first check after start-up, and not again.</summary>
        private static bool _described;

        /// <summary>When the current world was first seen by the check, or -1 if there is none.</summary>
        private static float _worldUp = -1f;

        internal static void Tick()
        {
            if (Plugin.Verify == null || !Plugin.Verify.Value)
            {
                return;
            }

            if (Time.time < _next)
            {
                return;
            }

            // The interval is set before the world checks, so even with no world the body runs at
            // most once per 5 seconds.
            _next = Time.time + 5f;

            if (ZNet.instance == null)
            {
                // No world: start the settle time and the description over for the next one.
                _worldUp = -1f;
                _described = false;
                return;
            }

            if (!ZNet.instance.IsServer())
            {
                return;
            }

            // Example: if the world is first seen at t=100, that pass returns because 0 < 3. The
            // next pass, at t=105, is 5 s in and proceeds.
            if (_worldUp < 0f)
            {
                _worldUp = Time.time;
            }

            if (Time.time - _worldUp < Settle)
            {
                return;
            }
            // The summary runs once per world, since leaving a world resets _described.
            if (!_described)
            {
                _described = true;
                Describe();
            }

            if (ZDOMan.instance == null)
            {
                return;
            }

            // Check the hall of every loaded, anchored host.
            foreach (Leviathan host in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                if (host == null || !LeviathanAnchor.IsAnchored(host))
                {
                    continue;
                }

                ZDO hostZdo = host.m_nview != null ? host.m_nview.GetZDO() : null;
                if (hostZdo == null)
                {
                    continue;
                }

                string hall = Hall.GetId(hostZdo);
                if (string.IsNullOrEmpty(hall))
                {
                    continue;
                }

                Check(hall, hostZdo);
            }
        }

        /// <summary>Corrects one hall's members at once, on the server.</summary>
        internal static void CheckNow(string hall)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (ZDOMan.instance == null || string.IsNullOrEmpty(hall))
            {
                return;
            }

            // The host is looked up by hall id through Hall.FindHostZdo instead of by scanning
            // loaded Leviathans.
            ZDO host = Hall.FindHostZdo(hall);
            if (host != null)
            {
                Check(hall, host);
            }
        }

        private static void Check(string hall, ZDO host)
        {
            int moved = 0;

            foreach (ZDO zdo in Hall.Members(hall, host.m_uid))
            {
                if (NotAStructure(zdo))
                {
                    continue;
                }

                // Pieces under live physics are left alone, so a falling piece is not teleported
                // mid-fall.
                if (IsFalling(zdo))
                {
                    continue;
                }

                if (!Hall.TryExpected(zdo, host, out Vector3 want, out Quaternion face))
                {
                    continue; // no recorded offset to put it back against
                }

                float error = Vector3.Distance(zdo.GetPosition(), want);
                // With a tolerance of 0.5, a piece 0.4 m off stays where it is and one 0.6 m off
                // is moved.
                if (error <= Tolerance)
                {
                    continue;
                }

                string who = Name(zdo);
                // When the stored offset fails Hall.OffsetLooksSane, the piece's current spot
                // becomes its new home instead of being restored.
                if (!Hall.OffsetLooksSane(zdo))
                {
                    // Not worth restoring; record where it is instead.
                    Plugin.Log.LogWarning(
                        "Hall " + hall.Substring(0, 8) + ": '" + who +
                        "' has an impossible home offset — re-recording from where it actually is.");
                    Hall.RecordOffset(zdo, host);
                    continue;
                }

                Plugin.Log.LogWarning(
                    "Hall " + hall.Substring(0, 8) + ": '" + who +
                    "' was " + error.ToString("0.0") + "m from where it belongs — putting it back.");

                Hall.MoveZdo(zdo, want, face);
                moved++;
            }

            // A summary is logged only when something actually moved.
            if (moved > 0)
            {
                Plugin.Log.LogWarning("Hall " + hall.Substring(0, 8) + ": corrected " + moved + " piece(s).");
            }
        }

        /// <summary>True if this member's prefab has no WearNTear, so it is not checked.</summary>
        private static bool NotAStructure(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                // With no scene or an unknown prefab, the result is false, so the member is still
                // checked.
                return false;
            }

            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return false;
            }

            return prefab.GetComponent<WearNTear>() == null;
        }

        /// <summary>
        /// True if this member's live instance has a non-kinematic rigidbody, so it is left to
        /// physics rather than moved back.
        /// </summary>
        private static bool IsFalling(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            ZNetView view = scene.FindInstance(zdo);
            if (view == null)
            {
                // A member with no live instance counts as not falling, so unloaded members can
                // still be moved.
                return false;
            }

            Rigidbody dyn = view.GetComponentInChildren<Rigidbody>();
            return dyn != null && !dyn.isKinematic;
        }

        private static void Describe()
        {
            foreach (Leviathan lev in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                if (lev == null || !LeviathanAnchor.IsAnchored(lev))
                {
                    continue;
                }

                ZDO host = lev.m_nview != null ? lev.m_nview.GetZDO() : null;
                if (host == null)
                {
                    continue;
                }

                string hall = Hall.GetId(host);
                if (string.IsNullOrEmpty(hall))
                {
                    continue;
                }

                List<ZDO> members = Hall.Members(hall, host.m_uid);

                // The same 0.5 tolerance decides "misplaced". worst tracks the largest error in
                // metres among misplaced members only.
                int misplaced = 0;
                int noRecord = 0;
                int portals = 0;
                float worst = 0f;

                foreach (ZDO zdo in members)
                {
                    if (NotAStructure(zdo))
                    {
                        continue;
                    }

                    // Portals are counted by a case-sensitive match of "portal" in the prefab
                    // name.
                    if (Name(zdo).Contains("portal"))
                    {
                        portals++;
                    }

                    if (!Hall.TryExpected(zdo, host, out Vector3 expected, out _))
                    {
                        noRecord++;
                        continue;
                    }

                    float d = Vector3.Distance(zdo.GetPosition(), expected);

                    if (d <= Tolerance)
                    {
                        continue;
                    }

                    misplaced++;
                    worst = Mathf.Max(worst, d);
                }

                // members counts every member, including non-structures that the counters above
                // skip.
                Plugin.Log.LogInfo(
                    "STATE hall=" + hall.Substring(0, 8) + " at " + host.GetPosition() + " " +
                    "members=" + members.Count + " portals=" + portals + " " +
                    "misplaced=" + misplaced + " worst=" + worst.ToString("0.0") + "m unrecorded=" + noRecord);
            }
        }

        private static string Name(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                // Without a scene, or for an unknown prefab, the name falls back to the prefab
                // hash as text.
                return zdo.GetPrefab().ToString();
            }

            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            return prefab != null ? Utils.GetPrefabName(prefab) : zdo.GetPrefab().ToString();
        }
    }
}
