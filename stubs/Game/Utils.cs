// Stand-in for the game's Utils helpers.
using UnityEngine;

public static partial class Utils
{
    /// <summary>The prefab's name behind an object: its name without the "(Clone)" that instancing adds.</summary>
    public static string GetPrefabName(GameObject go) => go == null ? "" : go.name.Replace("(Clone)", "").Trim();

    public static Camera GetMainCamera() => Camera.main;
}
