// Stand-in for UnityEngine.AI and Unity.AI.Navigation (engine): agent and surface settings as plain data; no path finding.
namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float agentRadius;
        public float voxelSize;
    }

    public static class NavMesh
    {
        // The engine's default agent: radius 0.5, voxels a third of it.
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
            => new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, voxelSize = 0.5f / 3f };
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : UnityEngine.MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; } = 0.5f / 3f;
    }
}
