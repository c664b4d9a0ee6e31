/*
 * Stand-in for the parts of Unity the plug-in uses: MonoBehaviour and three value types.
 */
namespace UnityEngine
{
    /// <summary>A component; the host calls its Update once a frame, as Unity does.</summary>
    public class MonoBehaviour : Il2CppSystem.Object
    {
        public MonoBehaviour(nint pointer) : base(pointer) { }
    }

    public struct Vector2Int(int x, int y)
    {
        public int x = x;
        public int y = y;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => default;
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }
}
