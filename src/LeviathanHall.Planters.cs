/*
 * Adds a hammer-built dirt planter, cloned from a stone floor, that stores a Soil value as an int
 * under SoilKey in its network data. Planter.Paint maps terrain paint types to soils, writes the
 * value and asks the planter's PlanterSoil component to refresh. PlanterSoil also rereads that
 * value once a second and recolours the instance's materials through Planter.Dress. It then adds
 * or removes grass tufts through Turf, and only records the value as shown once Turf succeeds.
 * TryTopAt and Supports report where a planter's surface lies and whether a point is near one, for
 * the placement patches.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanHall 
{
    // The ground a planter is dressed as, kept in its world data under Planter.SoilKey.
    internal enum Soil { Bare = 0, Cultivated, Grass, Path, Paved }

    // ---------------------------------------------------------------------
    // The planter: a dirt block built with the hammer, painted like ground.
    // ---------------------------------------------------------------------
    internal static class Planter
    {
        internal const string PrefabName = "LH_planter";
        internal const string SoilKey = "LH_soil";
        private const string CloneFrom = "stone_floor_2x2";
        internal const float Reach = 1.5f;
        private static bool _described;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means the piece is registered only once, even if the event fires
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneFrom);
                if (prefab == null)
                {
                    Plugin.Log.LogError("Could not clone 'stone_floor_2x2' — planter not registered.");
                    return;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // Clearing these lets the planter be built without a crafting station, off the
                    // ground and in water.
                    piece.m_craftingStation = null;
                    piece.m_groundOnly = false;
                    piece.m_groundPiece = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_noInWater = false;
                }

                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear != null)
                {
                    // The planter counts as support for pieces built on it and takes no wear from
                    // lacking support or a roof.
                    wear.m_supports = true;
                    wear.m_noSupportWear = true;
                    wear.m_noRoofWear = true;
                }

                // Tint replaces the prefab's shared materials with copies, so the stone floor it
                // was cloned from keeps its own colour.
                Tint(prefab, Soil.Bare);
                // The guard keeps a second PlanterSoil from being added.
                if (prefab.GetComponent<PlanterSoil>() == null) prefab.AddComponent<PlanterSoil>();

                PieceConfig config = new PieceConfig
                {
                    Name = "Dirt block",
                    Description = "A cube of real earth, cut and carried aboard. Cultivate it, pave it or let it go to grass, the same as any ground. Crops grown here travel with the hall.",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Stone", Amount = 8, Recover = true },
                        new RequirementConfig { Item = "Wood", Amount = 8, Recover = true }
                    }
                };
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
                Plugin.Log.LogInfo("Registered build piece 'LH_planter'.");
                LogPlanterLikePrefabs();
            }
            catch (Exception ex)
            {
                // Any failure while building the piece is logged here instead of propagating out
                // of the event handler.
                Plugin.Log.LogError($"Failed registering {PrefabName}: {ex}");
            }
        }

        // The prefab gets its own copies of its materials, coloured as the given soil.
        private static void Tint(GameObject prefab, Soil soil)
        {
            Color colour = ColourOf(soil);
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Weather overlays keep their own colour.
                if (renderer == null || renderer.sharedMaterials == null || IsWeather(renderer)) continue;

                Material[] shared = renderer.sharedMaterials;
                Material[] copies = new Material[shared.Length];
                for (int i = 0; i < copies.Length; i++)
                {
                    if (shared[i] == null) continue;
                    // Null material slots stay null in the copied array.
                    copies[i] = new Material(shared[i]);
                    foreach (string property in Tintable)
                        if (copies[i].HasProperty(property)) copies[i].SetColor(property, colour);
                }
                renderer.sharedMaterials = copies;
            }
        }

        private static Color ColourOf(Soil soil)
        {
            switch (soil)
            {
                // Bare falls to the default case, as does any stored int outside the enum.
                case Soil.Cultivated: return new Color(0.16f, 0.1f, 0.05f, 1f);
                case Soil.Grass: return new Color(0.3f, 0.52f, 0.18f, 1f);
                case Soil.Path: return new Color(0.46f, 0.39f, 0.3f, 1f);
                case Soil.Paved: return new Color(0.88f, 0.87f, 0.84f, 1f);
                default: return new Color(0.62f, 0.52f, 0.38f, 1f);
            }
        }

        // Colours one placed planter's own materials as the given soil.
        internal static void Dress(GameObject instance, Soil soil)
        {
            if (instance == null) return;
            Color colour = ColourOf(soil);
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || IsWeather(renderer)) continue;
                // Reading renderer.materials makes Unity give this renderer its own material
                // instances, so only this placed planter is recoloured.
                Material[] materials = renderer.materials;
                if (materials == null) continue;
                foreach (Material material in materials)
                {
                    if (material == null) continue;
                    // Describe logs only once per session because of the static flag, whichever
                    // planter reaches it first.
                    Describe(renderer, material);
                    foreach (string property in Tintable)
                        if (material.HasProperty(property)) material.SetColor(property, colour);
                }
            }
        }

        // snow and frost overlays keep their own colour
        private static bool IsWeather(Renderer rend)
        {
            // A null renderer name is treated as empty.
            string name = (rend.name ?? "").ToLowerInvariant();
            return name.Contains("snow") || name.Contains("frost");
        }

        // Logged once: the planter's renderer, material, shader and its colour and texture properties.
        private static void Describe(Renderer rend, Material mat)
        {
            if (_described) return;
            _described = true;

            Shader shader = mat.shader;
            Plugin.Log.LogInfo("Planter art: renderer '" + rend.name + "', material '" + mat.name +
                "', shader '" + (shader != null ? shader.name : "none") + "'");
            if (shader == null) return;

            // Only colour and texture properties are listed; this shows which names Tintable might
            // need.
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                if (type != UnityEngine.Rendering.ShaderPropertyType.Color
                    && type != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                Plugin.Log.LogInfo($"Planter art:   {type} {shader.GetPropertyName(i)}");
            }
        }

        // Sets the soil of every planter near the paint; returns how many changed.
        internal static int Paint(Vector3 centre, float radius, TerrainModifier.PaintType type)
        {
            int changed = 0;
            Soil soil;
            // Cultivate gives Cultivated, Reset gives Grass, Dirt gives Path, Paved gives Paved,
            // and any other type gives Bare. For example, a hoe's Reset paint turns a planter to
            // grass.
            switch (type)
            {
                case TerrainModifier.PaintType.Cultivate: soil = Soil.Cultivated; break;
                case TerrainModifier.PaintType.Reset: soil = Soil.Grass; break;
                case TerrainModifier.PaintType.Dirt: soil = Soil.Path; break;
                case TerrainModifier.PaintType.Paved: soil = Soil.Paved; break;
                default: soil = Soil.Bare; break;
            }

            // The radius is at least 3: a paint radius of 2 still searches 3 units around the
            // centre.
            foreach (Collider col in UnityEngine.Physics.OverlapSphere(centre, Mathf.Max(radius, 3f),
                ~0, QueryTriggerInteraction.Ignore))
            {
                // A planter with several colliders is visited more than once. After the first
                // write, the soil check skips it, so it is still counted once.
                Piece piece = col != null ? col.GetComponentInParent<Piece>() : null;
                if (piece == null || !IsOurs(piece.gameObject)) continue;

                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Takes ownership of the planter's data before writing to it.
                view.ClaimOwnership();
                ZDO zdo = view.GetZDO();
                // A planter that already has this soil is neither rewritten nor counted, so
                // repeating the same paint returns 0.
                if (zdo == null || zdo.GetInt(SoilKey, 0) == (int)soil) continue;

                zdo.Set(SoilKey, (int)soil);
                PlanterSoil dressing = piece.GetComponent<PlanterSoil>();
                // Refreshing now shows the change at once instead of waiting for the once-a-second
                // poll.
                if (dressing != null) dressing.Refresh();
                changed++;
                Plugin.Log.LogInfo($"Planter soil is now {soil}.");
            }
            return changed;
        }

        internal static bool IsOurs(GameObject go)
        {
            // Matches placed instances by prefab name, which is why the game object must be
            // resolved through Utils.GetPrefabName.
            return go != null && Utils.GetPrefabName(go) == PrefabName;
        }

        // The top of the planter in the column through the given point.
        internal static bool TryTopAt(Vector3 anywhereInColumn, out Vector3 top)
        {
            // When nothing is hit, top stays equal to the input point.
            top = anywhereInColumn;
            // The ray starts 80 units above the point and runs 160 down, covering 80 units above
            // and below it.
            Vector3 from = new Vector3(anywhereInColumn.x, anywhereInColumn.y + 80f, anywhereInColumn.z);
            float best = float.MaxValue;
            bool found = false;

            foreach (RaycastHit h in UnityEngine.Physics.RaycastAll(from, Vector3.down, 160f,
                ~0, QueryTriggerInteraction.Ignore))
            {
                Piece piece = h.collider != null ? h.collider.GetComponentInParent<Piece>() : null;
                if (piece == null || !IsOurs(piece.gameObject)) continue;
                // The shortest distance from above is the highest planter surface. With two
                // planters stacked, the upper one's top wins.
                if (h.distance < best) { best = h.distance; top = h.point; found = true; }
            }
            return found;
        }

        // true when a planter lies within reach of the spot
        internal static bool Supports(Vector3 pos)
        {
            // The sphere is centred a quarter unit above the point, so a ghost resting on a
            // planter's top still overlaps the block beneath it.
            foreach (Collider col in UnityEngine.Physics.OverlapSphere(pos + Vector3.up * 0.25f, Reach,
                ~0, QueryTriggerInteraction.Ignore))
            {
                if (col == null) continue;
                Piece piece = col.GetComponentInParent<Piece>();
                if (piece != null && IsOurs(piece.gameObject)) return true;
            }
            return false;
        }

        // Verbose only: the vanilla pieces whose art might suit a planter.
        private static void LogPlanterLikePrefabs()
        {
            // Runs only when the Verbose setting is on.
            if (!Plugin.Verbose.Value) return;
            foreach (Piece piece in Resources.FindObjectsOfTypeAll<Piece>())
            {
                if (piece == null) continue;
                string name = (piece.name ?? "").ToLowerInvariant();
                if (name.Contains("plant") || name.Contains("farm") || name.Contains("dirt") || name.Contains("cultiv"))
                    Plugin.Log.LogInfo("Planter art: candidate piece -> '" + piece.name + "'");
            }
        }

        /// <summary>
        /// A material with none of these properties keeps its colour.
        /// </summary>
        private static readonly string[] Tintable = { "_Color", "_MainColor", "_BaseColor", "_TintColor", "_Albedo" };
    }

    // Keeps a placed planter dressed as the soil stored on it, checked once a second.
    internal class PlanterSoil : MonoBehaviour
    {
        private ZNetView _view;
        private float _next;
        /// <summary>
        /// -1 matches no stored value, so the first Refresh always dresses the planter.
        /// </summary>
        private int _shown = -1;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Dresses the planter as soon as it appears instead of after the first one-second
            // wait.
            Refresh();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The polling interval picks up soil changes made elsewhere, for example by another
            // client, within about a second.
            _next = Time.time + 1f;
            Refresh();
        }

        internal void Refresh()
        {
            int stored = 0;
            // The view is looked up again here because Refresh can be called from Paint as well as
            // from the component's own methods.
            if (_view == null) _view = GetComponent<ZNetView>();
            if (_view != null && _view.IsValid())
            {
                ZDO zdo = _view.GetZDO();
                if (zdo != null) stored = zdo.GetInt(Planter.SoilKey, 0);
            }
            // Nothing is redone while the stored soil matches what is shown; a missing or invalid
            // view reads as 0, which is Bare.
            if (stored == _shown) return;

            Soil soil = (Soil)stored;
            Planter.Dress(gameObject, soil);
            // _shown is updated only when Turf succeeds. A Grass planter whose grass isn't yet
            // available is retried every second until it is.
            if (Turf.Dress(gameObject, soil == Soil.Grass)) _shown = stored;
        }
    }

    // ---------------------------------------------------------------------
    // Turf: tufts of the game's own grass on top of a planter gone to grass.
    // ---------------------------------------------------------------------
    internal static class Turf
    {
        private const string CoverName = "LH_turf";
        private static Mesh _mesh;
        private static Material _material;

        // Grass cover on for a Grass planter, off otherwise; false while there is no grass to copy.
        internal static bool Dress(GameObject planter, bool grass)
        {
            // A missing planter counts as done, so no retry is requested.
            if (planter == null) return true;
            Transform cover = planter.transform.Find(CoverName);
            if (!grass)
            {
                if (cover != null) UnityEngine.Object.Destroy(cover.gameObject);
                return true;
            }
            // An existing cover is kept as it is, so tufts are never doubled.
            if (cover != null) return true;
            // Returning false here makes PlanterSoil try again later, once clutter grass can be
            // found.
            if (!FindGrass()) return false;

            // The top of the planter from its renderers, read before the cover is added.
            Bounds? box = null;
            // The bounds combine every renderer, including weather overlays.
            foreach (Renderer r in planter.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (box == null) box = r.bounds;
                else { Bounds b = box.Value; b.Encapsulate(r.bounds); box = b; }
            }
            // A planter with no renderers has no known top, so it reports failure and is retried.
            if (box == null) return false;

            // A three-by-three patch of tufts across the top; only mesh and renderer, no collider.
            GameObject root = new GameObject(CoverName);
            root.transform.SetParent(planter.transform, false);
            Bounds top = box.Value;
            // Offsets come from i%3-1 and i/3-1 times 0.6 of the extents. i=0 is the (-1,-1)
            // corner, i=4 the centre and i=8 the (+1,+1) corner. Rotations step by 40 degrees,
            // from 0 to 320.
            for (int i = 0; i < 9; i++)
            {
                GameObject tuft = new GameObject(CoverName + "_tuft", typeof(MeshFilter), typeof(MeshRenderer));
                tuft.transform.SetParent(root.transform, false);
                tuft.transform.position = new Vector3(
                    top.center.x + (i % 3 - 1) * top.extents.x * 0.6f,
                    top.max.y,
                    top.center.z + (i / 3 - 1) * top.extents.z * 0.6f);
                tuft.transform.rotation = Quaternion.Euler(0f, i * 40f, 0f);
                // Every tuft on every planter shares the one cached mesh and material.
                tuft.GetComponent<MeshFilter>().sharedMesh = _mesh;
                tuft.GetComponent<MeshRenderer>().sharedMaterial = _material;
            }
            return true;
        }

        // The mesh and material of the first instanced grass clutter, as lh_dump clutter lists them.
        private static bool FindGrass()
        {
            // Once found, the grass is cached for the rest of the session.
            if (_mesh != null && _material != null) return true;
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null || cs.m_clutter == null) return false;
            foreach (ClutterSystem.Clutter c in cs.m_clutter)
            {
                if (c == null || c.m_prefab == null) continue;
                // The clutter's own name is preferred, and the prefab name is used when that is
                // empty.
                string name = (string.IsNullOrEmpty(c.m_name) ? c.m_prefab.name : c.m_name) ?? "";
                if (name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) < 0) continue;
                InstanceRenderer ir = c.m_prefab.GetComponentInChildren<InstanceRenderer>(true);
                // The first grass clutter whose InstanceRenderer has both a mesh and a material is
                // used; ones lacking either are skipped.
                if (ir == null || ir.m_mesh == null || ir.m_material == null) continue;
                _mesh = ir.m_mesh;
                _material = ir.m_material;
                return true;
            }
            return false;
        }
    }
}
