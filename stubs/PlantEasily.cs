// Stand-in for the PlantEasily mod: the ghost status and grid placement its compatibility patches name.
using UnityEngine;

namespace Advize_PlantEasily
{
    public enum Status { Healthy, NotOnGround }

    public partial class GhostStatus
    {
        public static Status EvaluateStatus(GameObject ghost)
        {
            Vector3 p = ghost.transform.position;
            if (WorldGenerator.instance == null) return Status.NotOnGround;
            return Mathf.Abs(p.y - WorldGenerator.instance.GetHeight(p.x, p.z)) <= 0.5f ? Status.Healthy : Status.NotOnGround;
        }
    }

    public partial class GhostGrid
    {
        public static void UpdateGhostTransform(GameObject ghost, Vector3 position)
        {
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(position.x, position.z) : position.y;
            ghost.transform.position = new Vector3(position.x, ground, position.z);
        }
    }
}
