/*
 * Finds hall members whose objects exist on this machine but are not drawn, and reports on them or
 * acts on them. Census runs Examine on every loaded member to build one State row each. A row
 * records renderer counts, LOD readings, static flags and whether the camera should see the piece.
 * Look turns the rows into a saved report and console lines. Treat walks the Rungs ladder: Apply
 * runs twice per rung with frames between, then Recheck looks again; LodsOff and RenderersOff
 * carry what the first pass disabled to the second pass, which re-enables it. Aim, Experiment and
 * Prune each work on their own, and everything is written out through Save and Say.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LeviathanHall
{
    /// <summary>
    /// Diagnostics for hall members that stand where they should but are not drawn.
    ///
    /// One member of a hall can, after a while, be standing where it should and be entirely
    /// invisible, while every other member of the same hall is perfectly drawn. This counts such
    /// members, writes them up in a report, tries a ladder of remedies on them, probes what the
    /// crosshair is on, runs an experiment on one piece, and prunes members whose recorded home
    /// is beyond any plausible spot on the hall.
    /// </summary>
    internal static class Holes
    {
        /// <summary>
        /// Used by V and Row so that vectors and table rows always use invariant separators,
        /// whatever the player's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Plain = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Metres a renderer's bounds centre may sit from the object's position before the piece
        /// counts as Displaced; a centre 9 m from the pivot makes it Displaced.
        /// </summary>
        private const float Far = 8f;

        /// <summary>
        /// Index i here is case i in Apply's switch, and the array's length bounds Treat's loop, so
        /// a new remedy needs both a name here and a case there.
        /// </summary>
        private static readonly string[] Rungs =
        {
            "look re-applied (new / worn / broken)",
            "LOD reference point re-asserted",
            "LOD group switched off and on",
            "static flags cleared, transform nudged",
            "renderers switched off and on",
            "whole object switched off and on",
            "rebuilt from its record"
        };

        /// <summary>
        /// Filled by Apply's first pass with only the components it actually disabled, and emptied
        /// by its second pass after re-enabling them; being static, they hold whatever has been
        /// gathered since the last second pass.
        /// </summary>
        private static readonly List<LODGroup> LodsOff = new List<LODGroup>();
        private static readonly List<Renderer> RenderersOff = new List<Renderer>();

        /// <summary>
        /// The engine's held placement, read from where the engine keeps it, or null where this
        /// Unity does not expose it.
        /// </summary>
        private static PropertyInfo _worldPoint;
        /// <summary>
        /// Set once the reflection lookup has been tried, so a null _worldPoint after that means
        /// the property was not found and the lookup is not repeated.
        /// </summary>
        private static bool _worldPointSought;

        /// <summary>
        /// Cuts the name at "(Clone)", so "wood_wall(Clone)" gives "wood_wall"; a null object or
        /// null name gives "?".
        /// </summary>
        private static string Name(GameObject go)
        {
            if (go == null) return "?";
            string n = go.name ?? "?";
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone >= 0 ? n.Substring(0, clone) : n;
        }

        /// <summary>
        /// Two decimals per axis with invariant culture, so (1.5, -2, 0.25) is written "(1.50,
        /// -2.00, 0.25)".
        /// </summary>
        private static string V(Vector3 v) => string.Format(Plain, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>
        /// Hierarchy path from a root, so two pieces' components cannot be confused.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            // Null gives "?" and the root itself gives "." so every line in a report has some
            // path.
            if (t == null) return "?";
            if (t == root) return ".";
            var parts = new List<string>();
            // Collects names from the transform upward, stopping before the root, then reverses
            // them, so a renderer at root/A/B gives "A/B"; if root is not an ancestor the walk
            // runs to the top of the scene.
            for (Transform x = t; x != null && x != root; x = x.parent) parts.Add(x.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Where Unity is holding the LOD's point, which is not always where the transform puts
        /// it. It is asked for by reflection rather than assumed; where this Unity does not
        /// expose it, the answer is false and the report says so.
        /// </summary>
        private static bool EnginePoint(LODGroup lod, out Vector3 point)
        {
            // Set first so that every false return still leaves a defined out value.
            point = UnityEngine.Vector3.zero;
            if (lod == null) return false;

            // The property is looked up only on the first call, with both public and non-public
            // instance binding, and the result is cached for every later call.
            if (!_worldPointSought)
            {
                _worldPointSought = true;
                _worldPoint = typeof(LODGroup).GetProperty("worldReferencePoint",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }

            if (_worldPoint == null) return false;

            // Any failure inside the getter or the cast counts as "not known" rather than breaking
            // the report that asked.
            try
            {
                point = (UnityEngine.Vector3)_worldPoint.GetValue(lod, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The camera the player is looking through, or null before there is one. The game's own
        /// accessor first, then Camera.main.
        /// </summary>
        private static Camera Eye()
        {
            Camera c = null;
            // An exception from the game's accessor is swallowed so that Camera.main is still
            // tried; the result is null only when neither gives a camera, and callers then skip
            // all camera work.
            try { c = Utils.GetMainCamera(); } catch { }
            return c != null ? c : Camera.main;
        }

        /// <summary>
        /// Whether a camera is allowed to see this distance at all, given its per-layer draw
        /// distances.
        /// </summary>
        private static bool InsideLayerCull(Camera cam, int layer, float distance)
        {
            float[] cull = cam.layerCullDistances;
            // A missing array or an out-of-range layer allows any distance, so unknown layers
            // never hide a piece.
            if (cull == null || layer < 0 || layer >= cull.Length) return true;
            // A zero or negative entry means the layer only uses the far plane; with cull[9] = 50,
            // a piece on layer 9 at 60 m gives false.
            return cull[layer] <= 0f || distance <= cull[layer];
        }

        /// <summary>
        /// Which of the piece's looks is switched on.
        /// </summary>
        private static string VisualOf(WearNTear wear)
        {
            // "undefined" means none of the three looks exists; "NONE-ACTIVE" below means some
            // exist but none is switched on.
            if (wear.m_new == null && wear.m_worn == null && wear.m_broken == null) return "undefined";
            // Checked in the order new, worn, broken, so if two looks are active at once the
            // earlier one is reported.
            if (wear.m_new != null && wear.m_new.activeSelf) return "new";
            if (wear.m_worn != null && wear.m_worn.activeSelf) return "worn";
            if (wear.m_broken != null && wear.m_broken.activeSelf) return "broken";
            return "NONE-ACTIVE";
        }

        /// <summary>
        /// A snapshot of one member taken by Examine. Its fields are never refreshed afterwards, so
        /// Recheck builds a new State instead of updating this one, and Census fills RecordOff
        /// after Examine returns.
        /// </summary>
        internal sealed class State
        {
            internal ZDO Zdo;
            internal ZNetView View;
            internal GameObject Go;
            internal string Prefab;
            internal Vector3 Pos;       // where the object is now
            internal Vector3 Rec;       // where this machine's record puts it
            internal float Adrift;      // Pos against Rec
            /// <summary>
            /// Stays 0, with InView false, when there is no camera, so Hole can never be true
            /// without one.
            /// </summary>
            internal float Distance;
            /// <summary>
            /// Metres between this machine's recorded position and the spot Hall.TryExpected gives
            /// relative to the host; it stays 0 when that call fails or outside Census.
            /// </summary>
            internal float RecordOff;
            internal int Layer;
            internal bool InView;
            internal bool RootStatic;
            internal int Kids;
            internal int StaticKids;
            internal bool HasLod;
            internal bool LodEnabled;
            internal bool LodStranded;  // its reference point is stranded
            internal bool HasFade;
            internal bool FadePending;  // the component's own fade-in is still queued
            internal Vector3 LodRef;    // the reference point it currently holds
            internal float LodSize;
            internal float Predicted;   // the screen height this distance and transform give
            internal float CullBelow;   // the lowest level's line: below it the object is culled
            internal float LodWorldOff; // held point against the transformed point
            internal int LodCount;
            internal int Renderers;     // renderers, whatever their state
            internal int Live;          // of those, enabled and on an active object
            internal int Seen;          // of those, actually drawn by some camera
            internal int Batched;       // of those, in a static batch
            internal int ForcedOff;     // of those, forceRenderingOff
            internal float BoundsOff;   // largest gap between a renderer's bounds and the object
            internal float MatrixOff;   // largest gap between a renderer's drawn position and its transform
            internal string Visual = "n/a";

            /// <summary>
            /// isVisible counts a draw by any camera, so Seen == 0 means no camera drew any live
            /// renderer of the piece.
            /// </summary>
            internal bool Hole { get { return InView && Live > 0 && Seen == 0; } }
            /// <summary>
            /// Either measure alone is enough: bounds more than Far (8 m) from the pivot, or any
            /// draw matrix more than 0.5 m from its own transform.
            /// </summary>
            internal bool Displaced { get { return BoundsOff > Far || MatrixOff > 0.5f; } }
            internal bool Blank { get { return Live == 0; } }
            internal bool Sick { get { return Hole || Displaced || Blank; } }

            internal string Verdict
            {
                get
                {
                    // Blank outranks Displaced, which outranks Hole, so a piece with no live
                    // renderer reads BLANK even when it is in view; a healthy piece reads "ok" in
                    // view and "unseen" out of it.
                    if (Blank) return "BLANK";
                    if (Displaced) return "DISPLACED";
                    if (Hole) return "HOLE";
                    return InView ? "ok" : "unseen";
                }
            }
        }

        /// <summary>
        /// The screen height this camera gives the LOD group, and the line below which its last
        /// level culls.
        /// </summary>
        private static void Predict(LODGroup lod, Camera cam, State s)
        {
            // Both fields stay at zero unless GetLODs works, and any exception leaves whatever was
            // already set.
            try
            {
                LOD[] levels = lod.GetLODs();
                if (levels == null || levels.Length == 0) return;
                // The last level's transition height is the screen height below which no level
                // applies, so that is the cull line.
                s.CullBelow = levels[levels.Length - 1].screenRelativeTransitionHeight;

                Vector3 lossy = lod.transform.lossyScale;
                // The largest absolute axis of the world scale is used, so a scale of (1, 3, -2)
                // multiplies the size by 3.
                float scale = Mathf.Max(Mathf.Abs(lossy.x), Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                // A stranded reference point is not fed back in as if it were a real world point.
                Vector3 refPoint = s.LodStranded ? Vector3.zero : lod.localReferencePoint;
                // Clamped to 0.01 m so that a camera inside the reference point cannot divide by
                // zero.
                float dist = Mathf.Max(0.01f, Vector3.Distance(cam.transform.position, lod.transform.TransformPoint(refPoint)));
                float tanFov = Mathf.Tan(Mathf.Deg2Rad * cam.fieldOfView * 0.5f);
                // With size 4, scale 1, lodBias 1, distance 20 m and a 60° field of view, this is
                // 4 × 0.5 / (20 × 0.577) ≈ 0.173, well above a cull line of 0.01.
                s.Predicted = lod.size * scale * 0.5f * QualitySettings.lodBias / (dist * tanFov);
            }
            catch { }
        }

        /// <summary>
        /// view must be non-null; a null zdo makes the record equal the current position, so Adrift
        /// is 0. planes should come from cam, because InView is judged against them together.
        /// </summary>
        internal static State Examine(ZDO zdo, ZNetView view, Camera cam, Plane[] planes)
        {
            GameObject go = view.gameObject;
            var s = new State { Zdo = zdo, View = view, Go = go, Prefab = Name(go) };

            s.Pos = go.transform.position;
            s.Rec = zdo != null ? zdo.GetPosition() : s.Pos;
            s.Adrift = Vector3.Distance(s.Pos, s.Rec);

            s.Layer = go.layer;
            s.RootStatic = go.isStatic;

            // Counts every descendant transform, inactive ones included, but never the root
            // itself; the root's flag is held apart in RootStatic.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == go.transform) continue;
                s.Kids++;
                if (t.gameObject.isStatic) s.StaticKids++;
            }

            // The LOD group may be on a child; search where it is.
            LODGroup lod = null;
            // The first non-null group is kept as a fallback, but the first one on an active
            // object replaces it and ends the search; with an inactive group A and an active group
            // B, B is chosen.
            foreach (LODGroup l in go.GetComponentsInChildren<LODGroup>(true))
            {
                if (l == null) continue;
                if (lod == null) lod = l;
                if (l.gameObject.activeInHierarchy) { lod = l; break; }
            }
            if (lod != null)
            {
                s.HasLod = true;
                s.LodEnabled = lod.enabled && lod.gameObject.activeInHierarchy;
                s.LodRef = lod.localReferencePoint;
                // LodWorldOff is measured only for a point that is not stranded, and stays 0 when
                // EnginePoint cannot answer.
                s.LodStranded = Fresh.Stranded(s.LodRef);
                s.LodSize = lod.size;
                s.LodCount = lod.lodCount;
                if (!s.LodStranded)
                {
                    Vector3 held;
                    if (EnginePoint(lod, out held))
                        s.LodWorldOff = Vector3.Distance(held, lod.transform.TransformPoint(s.LodRef));
                }

                // The fade component is looked for only on the same object as the chosen LOD
                // group; IsInvoking stays true while an Invoke of FadeIn is still queued.
                LodFadeInOut fade = lod.GetComponent<LodFadeInOut>();
                if (fade != null)
                {
                    s.HasFade = true;
                    s.FadePending = fade.IsInvoking("FadeIn");
                }

                if (cam != null) Predict(lod, cam, s);
            }

            // The look in force, because a piece with no look switched on is as empty as one
            // that was removed.
            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear != null) s.Visual = VisualOf(wear);

            // Renderers counts every renderer, inactive ones included; Live, Seen, Batched and
            // ForcedOff count only the enabled renderers on active objects.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                s.Renderers++;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                s.Live++;
                if (r.isVisible) s.Seen++;
                if (r.isPartOfStaticBatch) s.Batched++;
                if (r.forceRenderingOff) s.ForcedOff++;

                // How far the drawn picture has slid: the bounds against the object, and the
                // matrix's translation against the renderer's own transform.
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    // Measured from the root's position, not from the renderer's own transform, so
                    // a mesh whose centre sits far from the piece's pivot raises BoundsOff too.
                    float bOff = Vector3.Distance(r.bounds.center, s.Pos);
                    if (bOff > s.BoundsOff) s.BoundsOff = bOff;

                    // Column 3 of the local-to-world matrix is its translation, which is where the
                    // renderer is drawn from.
                    Vector3 drawn = r.localToWorldMatrix.GetColumn(3);
                    float mOff = Vector3.Distance(drawn, r.transform.position);
                    if (mOff > s.MatrixOff) s.MatrixOff = mOff;
                }
            }

            if (cam != null)
            {
                s.Distance = Vector3.Distance(cam.transform.position, s.Pos);
                // A 2 m cube around the pivot is tested, not the renderers' bounds, so InView
                // describes the pivot's neighbourhood.
                Bounds probe = new Bounds(s.Pos, Vector3.one * 2f);
                // With no planes the test is false, so InView is false.
                bool inside = planes != null && GeometryUtility.TestPlanesAABB(planes, probe);
                // In view means inside the frustum, nearer than the far plane, and inside the
                // layer's own draw distance.
                s.InView = inside && s.Distance < cam.farClipPlane
                           && InsideLayerCull(cam, s.Layer, s.Distance);
            }

            return s;
        }

        /// <summary>
        /// Every member of a hall that has an object on this machine, examined once, and a count
        /// of the members that have none.
        /// </summary>
        internal static List<State> Census(string hallId, out int missing)
        {
            // missing counts members that have no valid object here; when the host or scene is
            // absent the list is empty and missing is 0, which Look reads as "not here".
            missing = 0;
            var rows = new List<State>();

            ZDO host = Hall.FindHostZdo(hallId);
            ZNetScene scene = ZNetScene.instance;
            if (host == null || scene == null) return rows;

            // The camera and frustum are taken once, so every row is judged against the same
            // frame.
            Camera cam = Eye();
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;

            foreach (ZDO z in Hall.Members(hallId, host.m_uid))
            {
                if (z == null) continue;
                ZNetView view = scene.FindInstance(z);
                // An invalid view or a destroyed object counts as missing, never as a row.
                if (view == null || !view.IsValid() || view.gameObject == null)
                {
                    missing++;
                    continue;
                }

                // A piece that throws during Examine is logged and skipped, and it counts neither
                // as a row nor as missing.
                try
                {
                    State s = Examine(z, view, cam, planes);
                    // When TryExpected fails, RecordOff stays 0, so that row never counts as a
                    // stale record.
                    if (Hall.TryExpected(z, host, out Vector3 should, out _))
                    {
                        s.RecordOff = Vector3.Distance(s.Rec, should);
                    }
                    rows.Add(s);
                }
                catch (Exception e)
                {
                    Plugin.Debug("lh_holes could not examine a piece: " + e.Message);
                }
            }

            return rows;
        }

        /// <summary>
        /// Networked pieces with no record at all, and copies of this hall's members that the
        /// scene is not tracking. The first twenty are written into the report.
        /// </summary>
        private static int Orphans(string hallId, StringBuilder into)
        {
            // Returns 0 without a scene; otherwise it scans every ZNetView in the scene, not only
            // this hall's.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return 0;

            int count = 0;
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null) continue;
                ZDO z = view.GetZDO();
                // A view with no record counts only when it carries a Piece.
                if (z == null)
                {
                    if (view.GetComponent<Piece>() == null) continue;
                    count++;
                    // count goes on rising past twenty, so the returned total can exceed the lines
                    // written.
                    if (into != null && count <= 20)
                        into.AppendLine("  NO RECORD  " + Name(view.gameObject) + " at " + V(view.transform.position));
                }
                else
                {
                    // A view with a record counts only when its LH_host matches this hall and the
                    // scene's tracked instance for that record is another view or none.
                    if (z.GetString("LH_host", "") != hallId) continue;
                    ZNetView tracked = scene.FindInstance(z);
                    if (tracked == view) continue;
                    count++;
                    if (into != null && count <= 20)
                        into.AppendLine("  DUPLICATE  " + Name(view.gameObject) + " at " + V(view.transform.position)
                                        + " (ZNetScene tracks "
                                        + (tracked != null ? "another copy at " + V(tracked.transform.position) : "nothing") + ")");
                }
            }

            return count;
        }

        private static string Short(string hallId)
        {
            // The first eight characters, so "abcdef0123" gives "abcdef01"; null or empty gives
            // "?".
            return string.IsNullOrEmpty(hallId) ? "?" : hallId.Substring(0, Mathf.Min(8, hallId.Length));
        }

        /// <summary>
        /// s.Go must still exist. Verdict and counters come from the State, but components, LODs,
        /// renderers and colliders are read live, so the two can differ if something changed since
        /// Examine.
        /// </summary>
        internal static void Describe(State s, StringBuilder sb)
        {
            GameObject go = s.Go;
            ZDO z = s.Zdo;
            sb.AppendLine($"--- {s.Prefab}  [{s.Verdict}] ---");
            sb.AppendLine($"  stands {V(s.Pos)}  record {V(s.Rec)}  apart {s.Adrift:0.00}m"
                          + $"  rot {V(go.transform.rotation.eulerAngles)}  scale {V(go.transform.lossyScale)}");
            sb.AppendLine($"  active={go.activeInHierarchy} layer={LayerMask.LayerToName(go.layer)}({go.layer}) rootStatic={go.isStatic} "
                          + $"staticChildren={s.StaticKids}/{s.Kids} parent={(go.transform.parent != null ? go.transform.parent.name : "none")}");
            sb.AppendLine($"  camera: {s.Distance:0.0}m away, inView={s.InView}; "
                          + $"renderers {s.Renderers} total, {s.Live} live, {s.Seen} actually drawn");

            if (z != null)
            {
                Vector3 home;
                // Whatever TryLocal leaves in home is printed, whether it succeeded or not.
                Hall.TryLocal(z, out home);
                sb.AppendLine($"  zdo {z.m_uid} owner={z.GetOwner()} health={z.GetFloat(ZDOVars.s_health, -1f):0.0} home-offset {V(home)}");
            }

            // Every component it carries, so the list can be read against a prefab's own.
            var names = new List<string>();
            foreach (Component c in go.GetComponents<Component>()) if (c != null) names.Add(c.GetType().Name);
            sb.AppendLine("  components: " + string.Join(", ", names.ToArray()));

            // Children that carry nothing but a Transform are left out.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == go.transform) continue;
                var parts = new List<string>();
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c != null && !(c is Transform)) parts.Add(c.GetType().Name);
                }
                if (parts.Count == 0) continue;
                sb.AppendLine($"    child '{PathOf(t, go.transform)}' active={t.gameObject.activeSelf} static={t.gameObject.isStatic}: "
                              + string.Join(", ", parts.ToArray()));
            }

            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear != null)
            {
                sb.AppendLine("  look: " + s.Visual + "  (new=" + (wear.m_new != null ? wear.m_new.activeSelf.ToString() : "null")
                              + " worn=" + (wear.m_worn != null ? wear.m_worn.activeSelf.ToString() : "null")
                              + " broken=" + (wear.m_broken != null ? wear.m_broken.activeSelf.ToString() : "null") + ")");
            }

            // Every LOD group is written, not only the one Examine chose, but the predicted line
            // repeats the State's numbers, which belong to the chosen group.
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
            {
                if (lod == null) continue;
                LodFadeInOut fade = lod.GetComponent<LodFadeInOut>();
                sb.AppendLine($"  LODGroup on '{PathOf(lod.transform, go.transform)}': enabled={lod.enabled} active={lod.gameObject.activeInHierarchy} "
                              + $"reference {V(lod.localReferencePoint)}" + (Fresh.Stranded(lod.localReferencePoint) ? "  <== STRANDED AT INFINITY" : "") + " "
                              + $"size {lod.size:0.00} levels {lod.lodCount} fade={lod.fadeMode}");
                // The engine's point is not always the transform's.
                Vector3 held;
                sb.AppendLine(EnginePoint(lod, out held)
                    ? $"    the engine holds its world point at {V(held)}; the transform puts it at {V(lod.transform.TransformPoint(lod.localReferencePoint))}"
                    : "    (this Unity will not say where it holds the LOD point)");
                // A predicted 0.173 against a line of 0.010 reads SHOULD BE DRAWN, and 0.005
                // against 0.010 reads culled by design.
                sb.AppendLine($"    predicted screen height {s.Predicted:0.0000} against a cull line of {s.CullBelow:0.0000} "
                              + $"=> {(s.Predicted >= s.CullBelow ? "SHOULD BE DRAWN" : "culled by design at this range")}");
                if (fade != null) sb.AppendLine($"    LodFadeInOut: remembered reference {V(fade.m_originalLocalRef)}, fade-in pending={fade.IsInvoking("FadeIn")}");

                // A failure while reading levels ends this group's level listing without a line.
                try
                {
                    LOD[] levels = lod.GetLODs();
                    for (int i = 0; i < levels.Length; i++)
                    {
                        var rs = new List<string>();
                        if (levels[i].renderers != null)
                        {
                            foreach (Renderer r in levels[i].renderers)
                                rs.Add(r == null ? "null" : r.name + "[" + (r.isVisible ? "drawn" : "not drawn") + "]");
                        }
                        sb.AppendLine($"    level {i}: below {levels[i].screenRelativeTransitionHeight:0.0000} -> {string.Join(", ", rs.ToArray())}");
                    }
                }
                catch { }
            }

            // Every renderer, inactive ones included, gets two lines, so an off renderer can still
            // be matched to its mesh and materials.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                string mesh = mf != null && mf.sharedMesh != null ? $"{mf.sharedMesh.name}({mf.sharedMesh.vertexCount}v)" : "-";
                var mats = new List<string>();
                if (r.sharedMaterials != null)
                {
                    foreach (Material mat in r.sharedMaterials)
                        mats.Add(mat == null ? "null" : mat.name + "<" + (mat.shader != null ? mat.shader.name : "no shader") + ">");
                }

                // Where it is drawn, not where its bounds say it is, and where its bounds do say it is.
                Vector3 drawn = r.localToWorldMatrix.GetColumn(3);
                sb.AppendLine($"  {r.GetType().Name} '{PathOf(r.transform, go.transform)}': "
                              + $"objectActive={r.gameObject.activeInHierarchy} enabled={r.enabled} DRAWN={r.isVisible} "
                              + $"static={r.gameObject.isStatic} batched={r.isPartOfStaticBatch} forcedOff={r.forceRenderingOff} "
                              + $"shadows={r.shadowCastingMode} layer={r.gameObject.layer}");
                sb.AppendLine($"      transform {V(r.transform.position)}  draw-matrix {V(drawn)}  bounds {V(r.bounds.center)} size {V(r.bounds.size)}");
                sb.AppendLine($"      mesh {mesh}  materials {string.Join(", ", mats.ToArray())}");
            }

            // Live colliders are enabled ones on active objects, so the count shows whether the
            // piece is still solid while undrawn.
            int colliders = 0, colliding = 0;
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col == null) continue;
                colliders++;
                if (col.enabled && col.gameObject.activeInHierarchy) colliding++;
            }
            sb.AppendLine($"  colliders: {colliding} live of {colliders}");
            sb.AppendLine();
        }

        /// <summary>
        /// One fixed-width line per row with invariant culture. static= shows static children over
        /// all children, then "+root" if the root is static, and lod= shows "none", "on" or "OFF".
        /// </summary>
        private static string Row(int index, State s)
        {
            return string.Format(Plain,
                "{0,4} {1,-9} {2,-28} {3,-28} adrift={4,5:0.0} dist={5,6:0.0} view={6,-5} live={7}/{8} drawn={9} "
                + "boundsOff={10,6:0.0} matrixOff={11,5:0.0} static={12}/{13}{14} lod={15} strand={16} fading={17} "
                + "predict={18:0.0000}/{19:0.0000} look={20} layer={21} lodWorldOff={22:0.0} recordOff={23:0.0}",
                index, s.Verdict, s.Prefab, V(s.Pos), s.Adrift, s.Distance, s.InView, s.Live, s.Renderers, s.Seen,
                s.BoundsOff, s.MatrixOff, s.StaticKids, s.Kids, s.RootStatic ? "+root" : "",
                s.HasLod ? (s.LodEnabled ? "on" : "OFF") : "none", s.LodStranded, s.FadePending,
                s.Predicted, s.CullBelow, s.Visual, s.Layer, s.LodWorldOff, s.RecordOff);
        }

        /// <summary>
        /// Everything internal, into a report no matter what the numbers say. This is deliberate:
        /// the game's own console cuts its output, and a report that decides for itself what is
        /// worth writing is one that hides the thing it was made to find.
        /// </summary>
        internal static void Look(string hallId)
        {
            // An empty list with no missing members means the host was not found, there is no
            // scene, or the hall has no members.
            int missing;
            List<State> all = Census(hallId, out missing);
            if (all.Count == 0 && missing == 0)
            {
                Say("That hall is not here, or none of it is loaded.");
                return;
            }

            // Every tally is filled in one pass over the rows, so they all describe the same
            // snapshot.
            int inView = 0, holes = 0, displaced = 0, blank = 0, stranded = 0, fading = 0,
                staticPieces = 0, staticFlags = 0, lodOff = 0, adrift = 0, batched = 0, shouldDraw = 0,
                lodElsewhere = 0, staleRecords = 0;
            foreach (State s in all)
            {
                if (s.InView) inView++;
                if (s.Hole) holes++;
                if (s.Displaced) displaced++;
                if (s.Blank) blank++;
                if (s.LodStranded) stranded++;
                if (s.FadePending) fading++;
                // A static root with two static children adds one piece and three flags.
                if (s.RootStatic || s.StaticKids > 0) { staticPieces++; staticFlags += s.StaticKids + (s.RootStatic ? 1 : 0); }
                if (s.HasLod && !s.LodEnabled) lodOff++;
                // The same 1 m threshold is used for standing off-record, for an LOD point judged
                // elsewhere and for stale records.
                if (s.Adrift > 1f) adrift++;
                if (s.Batched > 0) batched++;
                // Counts only holes with an LOD group whose predicted height reaches the cull
                // line, so they are not being culled by distance.
                if (s.Hole && s.HasLod && s.Predicted >= s.CullBelow) shouldDraw++;
                if (s.LodWorldOff > 1f) lodElsewhere++;
                if (s.RecordOff > 1f) staleRecords++;
            }

            var sb = new StringBuilder();
            var orphanList = new StringBuilder();
            // Orphan lines go into their own builder so they can be printed after the summary and
            // the camera block.
            int orphans = Orphans(hallId, orphanList);
            Camera cam = Eye();
            sb.AppendLine("LEVIATHAN HALL — WHY IS THERE A HOLE");
            sb.AppendLine($"taken {DateTime.Now:yyyy-MM-dd HH:mm:ss}, hall {hallId}");
            sb.AppendLine();
            sb.AppendLine($"members examined      {all.Count}   (plus {missing} with no object at all)");
            sb.AppendLine($"STALE RECORDS         {staleRecords}   this machine's copy disagrees with the host by more than a metre");
            sb.AppendLine($"in the camera's view  {inView}");
            sb.AppendLine($"HOLES                 {holes}   in view, drawable, and not drawn");
            sb.AppendLine($"  of which the LOD maths says SHOULD be drawn: {shouldDraw}");
            sb.AppendLine($"displaced             {displaced}   drawn, but not where the object is");
            sb.AppendLine($"blank                 {blank}   nothing switched on to draw");
            sb.AppendLine($"LOD point stranded    {stranded}   thrown to infinity and never brought back");
            sb.AppendLine($"LOD point elsewhere   {lodElsewhere}   the engine judges it from a place it is not");
            sb.AppendLine($"still fading in       {fading}");
            sb.AppendLine($"LOD group switched off {lodOff}");
            sb.AppendLine($"carrying static flags {staticPieces} piece(s), {staticFlags} flag(s)");
            sb.AppendLine($"statically batched    {batched}");
            sb.AppendLine($"standing off-record   {adrift}");
            sb.AppendLine($"orphans / duplicates  {orphans}");
            sb.AppendLine();

            if (cam != null)
            {
                sb.AppendLine($"camera at {V(cam.transform.position)} looking {V(cam.transform.forward)} fov {cam.fieldOfView:0.0} "
                              + $"far {cam.farClipPlane:0} lodBias {QualitySettings.lodBias:0.00} maxLOD {QualitySettings.maximumLODLevel}");
                float[] layers = cam.layerCullDistances;
                if (layers != null)
                {
                    var lines = new List<string>();
                    for (int i = 0; i < layers.Length; i++)
                        if (layers[i] > 0f) lines.Add($"{LayerMask.LayerToName(i)}({i})={layers[i]:0}");
                    sb.AppendLine("per-layer draw distances: " + (lines.Count > 0 ? string.Join(", ", lines.ToArray()) : "none set"));
                }
                sb.AppendLine();
            }

            if (orphans > 0)
            {
                sb.AppendLine("== ORPHANS ==");
                sb.Append(orphanList);
                sb.AppendLine();
            }

            sb.AppendLine("== EVERY MEMBER ==");
            for (int i = 0; i < all.Count; i++) sb.AppendLine(Row(i, all[i]));
            sb.AppendLine();

            sb.AppendLine("== IN DETAIL: the sick, then a few of the healthy for comparison ==");
            int sickWritten = 0, wellWritten = 0;
            // Rows are written in census order, up to fourteen sick ones and up to five healthy
            // ones in view, interleaved as they come.
            foreach (State s in all)
            {
                if (s.Sick && sickWritten < 14) { Describe(s, sb); sickWritten++; }
                else if (!s.Sick && s.InView && wellWritten < 5) { Describe(s, sb); wellWritten++; }
            }

            // A null result means the file failed, but the console lines and the log still carry
            // the summary.
            string file = Save("census", sb);
            Say($"{all.Count} examined: {staleRecords} STALE RECORD(S) on this machine, {adrift} object(s) off the record they have.");
            Say($"{inView} in view: {holes} undrawn, {displaced} displaced, {blank} blank, {missing} with no object.");
            Say($"LOD: {stranded} stranded at infinity, {lodElsewhere} judged from elsewhere, {fading} mid fade-in, {lodOff} off, {shouldDraw} hole(s) that should be drawn.");
            Say($"Static flags on {staticPieces} piece(s) ({staticFlags} flag(s)). Batched {batched}. Off-record {adrift}. Orphans {orphans}.");
            Say(file != null ? "Everything is in " + file : "Could not write the report file; the log has the summary.");
            if (holes + displaced + blank > 0) Say("'lh_holes fix' tries each remedy in turn and says which one worked.");

            // One single-line summary with the hall's short id, kept in the black box apart from
            // the report.
            Blackbox.Line($"census {Short(hallId)}: examined={all.Count} missing={missing} inView={inView} holes={holes} "
                          + $"displaced={displaced} blank={blank} stranded={stranded} fading={fading} lodOff={lodOff} "
                          + $"staticPieces={staticPieces} staticFlags={staticFlags} batched={batched} adrift={adrift} orphans={orphans} shouldDraw={shouldDraw} lodElsewhere={lodElsewhere} staleRecords={staleRecords}");
        }

        private static string Save(string kind, StringBuilder text)
        {
            try
            {
                // The name is the kind plus a timestamp to the second, so two saves of the same
                // kind within one second share a name, and WriteAllText overwrites the first.
                string path = System.IO.Path.Combine(Blackbox.Folder,
                    $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                System.IO.File.WriteAllText(path, text.ToString());
                return path;
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning and gives null, which every caller checks
                // before naming a file.
                Plugin.Log.LogWarning("lh_holes could not write " + kind + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// second == false disturbs each piece and second == true restores it; the rungs with
        /// nothing to restore do all their work in the first pass. An exception on one piece is
        /// logged and the rest carry on.
        /// </summary>
        private static void Apply(int rung, List<State> patients, bool second)
        {
            ZNetScene scene = ZNetScene.instance;

            foreach (State s in patients)
            {
                GameObject go = s.Go;
                if (go == null) continue;

                try
                {
                    switch (rung)
                    {
                        case 0: // the look
                            // UpdateVisual(false) is called once, in the first pass only.
                            if (second) break;
                            WearNTear w = go.GetComponent<WearNTear>();
                            if (w != null) w.UpdateVisual(false);
                            break;

                        case 1: // re-assert the LOD's own remembered reference
                            if (second) break;
                            // The tally PokeLods fills is thrown away; only its effect on the
                            // groups matters here.
                            Fresh.Tally unused = new Fresh.Tally();
                            Fresh.PokeLods(go, ref unused);
                            break;

                        case 2: // switch the LOD off and on
                            if (!second)
                            {
                                foreach (LODGroup l in go.GetComponentsInChildren<LODGroup>(true))
                                {
                                    // Only groups that were enabled are switched off and recorded,
                                    // so the restore never enables a group that was already off.
                                    if (l != null && l.enabled) { l.enabled = false; LodsOff.Add(l); }
                                }
                            }
                            break;

                        case 3: // static flags
                            if (second) break;
                            // Clearing the flags and nudging the transform both happen in the
                            // first pass; nothing is put back afterwards.
                            Fresh.Unstatic(go);
                            Fresh.Nudge(go);
                            break;

                        case 4: // the renderers themselves
                            if (!second)
                            {
                                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                                {
                                    // Only live renderers are disabled and recorded, so renderers
                                    // that were already off stay off after the restore.
                                    if (r != null && r.enabled && r.gameObject.activeInHierarchy)
                                    {
                                        r.enabled = false;
                                        RenderersOff.Add(r);
                                    }
                                }
                            }
                            break;

                        case 5: // the whole object
                            // false on the first pass and true on the second, so the object spends
                            // the frames between inactive.
                            go.SetActive(second);
                            break;

                        case 6: // take it away so it is rebuilt from its record
                            if (second || scene == null || s.Zdo == null) break;
                            // Dropping the scene's map entry first means FindInstance stops
                            // returning this view for the record, and Recheck looks it up afresh.
                            scene.m_instances.Remove(s.Zdo);
                            Object.Destroy(go);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Debug($"lh_holes rung {rung}: {e.Message}");
                }
            }

            // The restore below runs once for all patients, after the loop, and skips components
            // destroyed in between.
            if (!second) return;

            foreach (LODGroup l in LodsOff) if (l != null) l.enabled = true;
            LodsOff.Clear();
            foreach (Renderer r in RenderersOff) if (r != null) r.enabled = true;
            RenderersOff.Clear();
        }

        /// <summary>
        /// Still undrawn after something may have been thrown away and rebuilt, so the rows are
        /// rediscovered rather than reused, and a row with no object is kept as it was.
        /// </summary>
        private static List<State> Recheck(List<State> patients, out int lostSight)
        {
            // Rows still sick are returned. A member with no object, or one whose Examine throws,
            // keeps its old row, so it stays a patient.
            lostSight = 0;
            var stillSick = new List<State>();
            ZNetScene scene = ZNetScene.instance;
            Camera cam = Eye();
            // One camera and frustum serve every fresh reading in this check.
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;

            foreach (State old in patients)
            {
                ZNetView view = scene != null && old.Zdo != null ? scene.FindInstance(old.Zdo) : null;
                if (view == null || !view.IsValid() || view.gameObject == null)
                {
                    stillSick.Add(old); // still not there
                    continue;
                }

                State fresh;
                try { fresh = Examine(old.Zdo, view, cam, planes); }
                catch { stillSick.Add(old); continue; }

                // A change may have MOVED it out of sight: that is not a fix, so it is counted
                // apart rather than as closed.
                if (old.InView && !fresh.InView) { lostSight++; continue; }

                // A fresh row that is no longer sick is dropped, and that drop is what Treat
                // counts as closed.
                if (fresh.Sick) stillSick.Add(fresh);
            }

            return stillSick;
        }

        /// <summary>
        /// Runs as a Unity coroutine; the first yield lets the message show before the census work
        /// starts. Patients include pieces out of view when they are Displaced or Blank.
        /// </summary>
        internal static System.Collections.IEnumerator Treat(string hallId)
        {
            Say("Keep the hall in view and hold still for about ten seconds.");
            yield return null;

            int missing;
            List<State> all = Census(hallId, out missing);
            var patients = new List<State>();
            foreach (State s in all) if (s.Sick) patients.Add(s);

            Blackbox.Line($"ladder {Short(hallId)}: {all.Count} examined, {patients.Count} sick, {missing} with no object");

            if (patients.Count == 0)
            {
                Say($"Nothing in view is undrawn ({all.Count} examined). If you can see a hole, look straight at it and run it again.");
                yield break;
            }

            Say($"{patients.Count} piece(s) to treat.");
            int start = patients.Count;
            var log = new StringBuilder();
            log.AppendLine($"LADDER for hall {hallId}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {start} patient(s)");

            // Stops early once every patient has been closed or lost from view.
            for (int rung = 0; rung < Rungs.Length && patients.Count > 0; rung++)
            {
                int before = patients.Count;
                // Two frame yields separate the passes, so the disturbed state stays in place
                // across the frames between them before it is undone.
                Apply(rung, patients, false);
                yield return null;
                yield return null;
                Apply(rung, patients, true);

                // Long enough for an LOD to notice and a renderer to be drawn again.
                yield return new WaitForSecondsRealtime(rung == Rungs.Length - 1 ? 3f : 0.9f);

                int lost;
                patients = Recheck(patients, out lost);
                // Closed is before minus the rows that remain minus those lost from view: with 10
                // before, 4 remaining and 3 lost, 3 are reported closed.
                string line = string.Format(
                    "{0}. {1}: closed {2} of {3}{4}",
                    rung + 1, Rungs[rung], before - patients.Count - lost, before,
                    lost > 0 ? $" ({lost} left your view)" : "");
                Say("  " + line);
                log.AppendLine(line);
                Blackbox.Line($"ladder rung {rung + 1} '{Rungs[rung]}': before={before} after={patients.Count} lostSight={lost}");
            }

            string tail;
            if (patients.Count == 0)
            {
                tail = "All closed.";
                Say(tail);
            }
            else
            {
                tail = $"{patients.Count} of {start} still undrawn after every remedy. They are written up in the report.";
                Say(tail);
                log.AppendLine();
                log.AppendLine("== STILL SICK AFTER EVERYTHING ==");
                int n = 0;
                foreach (State s in patients)
                {
                    // At most twenty are described; the counter rises before the null check, so
                    // rows with no object still use up places.
                    if (n++ >= 20) break;
                    if (s.Go != null) Describe(s, log);
                }
            }

            string file = Save("ladder", log);
            if (file != null) Say("Written to " + file);
        }

        /// <summary>
        /// What the crosshair is on, as written records rather than guesses: every hit along the
        /// whole ray, and a full description of the first networked one. Nothing is changed, so
        /// it is safe to run on a live server.
        /// </summary>
        internal static ZNetView Aim(bool describe)
        {
            // Nothing is changed; with describe false the nearest networked view is returned
            // without saving any file.
            Camera cam = Eye();
            if (cam == null)
            {
                Say("No camera.");
                return null;
            }

            // The ray reaches 600 m on every layer and ignores triggers.
            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 600f,
                                                  ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                Say("The ray hit nothing within 600m.");
                return null;
            }

            // The hits are sorted by distance so that the list reads nearest first and "first"
            // really is the nearest networked hit.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            var list = new StringBuilder();
            list.AppendLine($"PROBE {DateTime.Now:yyyy-MM-dd HH:mm:ss} from "
                            + $"{V(cam.transform.position)} along {V(cam.transform.forward)}");

            ZNetView first = null;
            int shown = 0;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;

                ZNetView view = h.collider.GetComponentInParent<ZNetView>();
                ZDO z = view != null ? view.GetZDO() : null;
                // Labels are tried in order: LH_host gives "hall member", then LH_bridge gives
                // "gangway", then LH_id gives "the leviathan"; a view with no record gets no
                // label.
                string tag = z == null ? ""
                           : !string.IsNullOrEmpty(z.GetString("LH_host", "")) ? " [hall member]"
                           : !string.IsNullOrEmpty(z.GetString("LH_bridge", "")) ? " [gangway]"
                           : !string.IsNullOrEmpty(z.GetString("LH_id", "")) ? " [the leviathan]"
                           : "";

                string line = $"{h.distance,6:0.0}m  {(view != null ? Name(view.gameObject) : h.collider.name)}{tag}  "
                              + $"collider '{h.collider.name}' layer {LayerMask.LayerToName(h.collider.gameObject.layer)}";
                list.AppendLine("  " + line);
                // Only the first four hits reach the console; every hit goes into the file.
                if (shown++ < 4) Say(line);
                // Only a valid view can be the first; hits on invalid views are listed but passed
                // over.
                if (first == null && view != null && view.IsValid()) first = view;
            }

            if (first == null)
            {
                Say("Nothing networked along that ray.");
                // The probe file is still written, so the list of hits is kept even when nothing
                // is networked.
                Save("probe", list);
                return null;
            }

            if (!describe) return first;

            Camera c = Eye();
            Plane[] planes = c != null ? GeometryUtility.CalculateFrustumPlanes(c) : null;
            // A view with no record still works, because Examine then treats its current position
            // as the record.
            State s = Examine(first.GetZDO(), first, c, planes);
            list.AppendLine();
            Describe(s, list);

            Say($"FIRST THING HIT: {s.Prefab} — {s.Verdict}. "
                + $"live renderers {s.Live}, actually drawn {s.Seen}, "
                + $"static flags {s.StaticKids + (s.RootStatic ? 1 : 0)}, "
                + $"LOD {(s.HasLod ? (s.LodStranded ? "STRANDED" : "present") : "none")}.");

            string file = Save("probe", list);
            if (file != null) Say("Full description in " + file);
            return first;
        }

        // -------------------------------------------------------------------------------------
        // The experiment.
        // -------------------------------------------------------------------------------------

        /// <summary>
        /// How far each live mesh renderer's picture has moved against its object since the
        /// first reading, which is taken as the baseline; one line of it goes into the report.
        /// </summary>
        private static float Lag(GameObject go, Dictionary<Renderer, Vector3> baseline,
                                 StringBuilder into, string label)
        {
            // Only live mesh and skinned renderers count. Each gap is measured on the bounds
            // centre minus the object's position, so a picture that moves with its object gives 0.
            float worst = 0f;
            int seen = 0, live = 0;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                live++;
                if (r.isVisible) seen++;

                Vector3 off = r.bounds.center - go.transform.position;
                // With a baseline offset of (0, 1, 0), lifting the object 3 m while the bounds
                // stay put gives (0, -2, 0), a gap of 3 m.
                if (baseline.TryGetValue(r, out Vector3 was))
                {
                    float gap = Vector3.Distance(off, was);
                    if (gap > worst) worst = gap;
                }
                else
                {
                    // The first call seeds every renderer and returns 0; a renderer first seen
                    // later is seeded then and adds nothing to that reading.
                    baseline[r] = off; // recorded while nothing has happened yet
                }
            }

            into.AppendLine($"  {label,-38} object at {V(go.transform.position)}; "
                            + $"picture lags by {worst:0.00}m; {seen}/{live} drawn");
            return worst;
        }

        /// <summary>
        /// Moves a hall member three metres up by its transform only and says where the PICTURE
        /// then is; then clears its static flags, then refreshes its LOD group, and puts it back.
        /// Three metres rather than to the horizon, because putting something beyond the far
        /// plane is itself a way of seeing nothing.
        /// </summary>
        internal static IEnumerator Experiment(ZNetView view)
        {
            // Runs as a coroutine; a missing view or object ends it before anything is moved.
            if (view == null || view.gameObject == null) yield break;

            GameObject go = view.gameObject;
            Vector3 home = go.transform.position;
            Vector3 away = home + Vector3.up * 3f;

            var log = new StringBuilder();
            log.AppendLine($"EXPERIMENT on {Name(go)} at {V(home)}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            int flags = 0;
            // Unlike Kids in Examine, this count includes the root itself.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t != null && t.gameObject.isStatic) flags++;
            log.AppendLine($"  static flags in its hierarchy: {flags}");

            var baseline = new Dictionary<Renderer, Vector3>();
            // This first reading only records the baseline offsets.
            Lag(go, baseline, log, "before anything");

            Say("EXPERIMENT: lifting this " + Name(go) + " three metres by its transform only. Watch whether it moves.");

            // Only the transform moves; after the 2 s real-time wait, held tells whether it is
            // still within 0.1 m of where it was put.
            go.transform.position = away;
            yield return new WaitForSecondsRealtime(2f);
            bool held = Vector3.Distance(go.transform.position, away) < 0.1f;
            float lagMoved = Lag(go, baseline, log, "moved, nothing else done");
            if (!held) log.AppendLine("  (something put it back during the wait — the hall's own repair. Try a piece that is not on a hall.)");

            // The flags cleared here are not restored at the end; only the position is put back.
            int cleared = Fresh.Unstatic(go);
            // A 2 mm step up and straight back, so the transform is marked changed once the flags
            // are gone.
            go.transform.position = away + Vector3.up * 0.002f;
            go.transform.position = away;
            yield return new WaitForSecondsRealtime(2f);
            float lagUnstatic = Lag(go, baseline, log, $"static flags cleared ({cleared})");

            // tally.Lods, the count PokeLods reports, goes into the reading's label.
            Fresh.Tally tally = new Fresh.Tally();
            Fresh.PokeLods(go, ref tally);
            yield return new WaitForSecondsRealtime(1.5f);
            float lagLod = Lag(go, baseline, log, $"LOD refreshed ({tally.Lods})");

            // The last reading shows whether the picture came home with the object.
            go.transform.position = home;
            yield return new WaitForSecondsRealtime(1f);
            Lag(go, baseline, log, "put back");

            // The same 0.5 m threshold is used throughout: lagMoved 3.0 and lagUnstatic 0.1 names the
            // static flags; lagMoved 0.2 says the picture followed.
            string verdict = (lagMoved > 0.5f && lagUnstatic <= 0.5f)
                ? "The picture did NOT follow until the static flags were cleared. That is the mechanism."
                : (lagMoved > 0.5f && lagLod <= 0.5f)
                  ? "The picture did NOT follow until the LOD group was refreshed."
                  : lagMoved > 0.5f
                    ? "The picture did NOT follow, and neither remedy brought it. Something else holds it."
                    : "The picture followed the object at once. Moving a transform is not, by itself, the problem.";
            log.AppendLine();
            log.AppendLine("  VERDICT: " + verdict);
            Say(verdict);
            Say("Did you SEE it jump up and come back? That matters as much as the numbers — tell me.");
            Blackbox.Line($"experiment {Name(go)}: flags={flags} lagMoved={lagMoved:0.00} "
                          + $"lagUnstatic={lagUnstatic:0.00} lagLod={lagLod:0.00} held={held}");

            string file = Save("experiment", log);
            if (file != null) Say("Written to " + file);
        }

        // -------------------------------------------------------------------------------------
        // Pruning.
        // -------------------------------------------------------------------------------------

        /// <summary>
        /// Destroys hall members whose recorded home is beyond a cutoff, where they cannot be put
        /// back. The cutoff is the caller's number, or else ten metres past the distance within
        /// which 95% of the hall's own members sit, and never less than 30m. Without commit it
        /// only lists them.
        /// </summary>
        internal static void Prune(string hallId, float cutoff, bool commit)
        {
            // Console.instance is used directly here and not through Say, so this line is not
            // written to the log.
            ZDO host = Hall.FindHostZdo(hallId);
            if (host == null)
            {
                Console.instance.Print("That hall is not here.");
                return;
            }

            List<ZDO> members = Hall.Members(hallId, host.m_uid);

            // Each home is taken as the length of the member's recorded offset; members without
            // one are left out of the spread.
            var homes = new List<float>();
            foreach (ZDO z in members)
            {
                if (z == null) continue;
                if (Hall.TryLocal(z, out Vector3 home)) homes.Add(home.magnitude);
            }

            if (homes.Count == 0)
            {
                Say("No member has recorded a home offset at all.");
                return;
            }

            homes.Sort();
            // The index is floor(n × 0.95) clamped into the list, so 40 homes gives index 38, the
            // 39th smallest.
            float p95 = homes[Mathf.Clamp(Mathf.FloorToInt(homes.Count * 0.95f), 0, homes.Count - 1)];
            // A positive cutoff is used as given; otherwise p95 12.5 gives max(22.5, 30) = 30, and
            // p95 25 gives 35.
            float mark = cutoff > 0f ? cutoff : Mathf.Max(p95 + 10f, 30f);

            Say($"{homes.Count} member(s) with a recorded home. 95% of them sit within {p95:0.0}m; "
                + $"the furthest is {homes[homes.Count - 1]:0.0}m.");
            Say($"Treating anything beyond {mark:0.0}m as broken"
                + (cutoff > 0f ? " (your number)." : " — pass a distance to lh_holes prune to change that."));

            var beyond = new List<ZDO>();
            foreach (ZDO z in members)
            {
                if (z == null) continue;
                if (!Hall.TryLocal(z, out Vector3 home)) continue;
                // Only homes strictly beyond the mark are listed, and members with no recorded
                // offset are never pruned.
                if (home.magnitude <= mark) continue;
                beyond.Add(z);
            }

            if (beyond.Count == 0)
            {
                Say("Nothing is beyond that. Every home is a plausible spot on this hall.");
                return;
            }

            Say($"{beyond.Count} member(s) are past it — unrecoverable.");

            ZNetScene scene = ZNetScene.instance;
            foreach (ZDO z in beyond)
            {
                Vector3 home;
                Hall.TryLocal(z, out home);
                ZNetView v = scene != null ? scene.FindInstance(z) : null;
                string name = v != null ? Name(v.gameObject) : "?";
                Say($"  {name} believes home is {home.magnitude:0.0}m away at {home}");
            }

            if (!commit)
            {
                Say("'lh_holes prune yes' destroys exactly these. This cannot be undone.");
                // The suggested line is half the mark but at least 10 m, so a mark of 40 suggests
                // 20.
                Say($"'lh_holes prune {Mathf.Max(10f, mark * 0.5f):0} yes' would use a tighter line instead.");
                return;
            }

            // n counts only removals that did not throw; a failure is logged and the rest carry
            // on.
            int n = 0;
            foreach (ZDO z in beyond)
            {
                try
                {
                    ZNetView v = scene != null ? scene.FindInstance(z) : null;
                    if (v != null && v.IsValid())
                    {
                        // A loaded, valid object is claimed and destroyed through the scene;
                        // otherwise this session takes over the record and it is destroyed through
                        // ZDOMan.
                        v.ClaimOwnership();
                        scene.Destroy(v.gameObject);
                    }
                    else
                    {
                        z.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(z);
                    }
                    n++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("lh_holes prune: " + e.Message);
                }
            }

            Say($"Destroyed {n}. Place new ones; they will not drift again.");
            Plugin.Log.LogInfo($"lh_holes prune: destroyed {n} unrecoverable member(s) of hall {hallId}.");
        }

        /// <summary>
        /// Always logged; printed to the console only when one exists.
        /// </summary>
        private static void Say(string text)
        {
            Plugin.Log.LogInfo("lh_holes: " + text);
            Console.instance?.Print(text);
        }
    }
}
