// Turns the saved files' System.Numerics vectors into the engine's.
using UnityEngine;

namespace SaveStructure;

internal static class VectorConversions
{
    internal static Vector3 Unity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    internal static Quaternion Unity(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}
