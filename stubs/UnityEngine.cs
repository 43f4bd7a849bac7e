// Stand-in for Unity's engine: objects, transforms, rotation maths; no rendering, no physics scene.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private bool destroyed;
    public string name { get; set; }
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    /// <summary>
    /// Takes effect at once and sends OnDestroy right away; Unity destroys objects at the end of
    /// the frame.
    /// </summary>
    public static void Destroy(Object o)
    {
        o.destroyed = true;
        if (o is not GameObject go) return;
        go.transform.SetParent(null, false);
        foreach (var child in go.Tree(true).ToList())
        {
            child.destroyed = true;
            GameObject.Live.Remove(child);
            foreach (var component in child.Components) { component.destroyed = true; GameObject.Send(component, "OnDestroy"); }
        }
    }
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = Copy(original, null);
        copy.name += "(Clone)";
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        return copy;
    }
    public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
    public static T[] FindObjectsOfType<T>() where T : Object => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    private static GameObject Copy(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name) { tag = original.tag, activeSelf = original.activeSelf };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        copy.transform.localScale = original.transform.localScale;
        // Components are shallow copies and get no Awake, unlike Unity's Instantiate, which runs
        // Awake on active clones.
        foreach (var component in original.Components.Skip(1))
        {
            var clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            copy.Components.Add(clone);
        }
        foreach (var child in original.transform) Copy(child.gameObject, copy.transform);
        return copy;
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> Components = new();
    public string tag = "Untagged";
    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        Live.Add(this);
    }
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        Components.Add(component);
        // Awake runs at once even on an inactive object; Unity waits until the object becomes
        // active.
        Send(component, "Awake");
        return component;
    }
    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>() => GetComponent<T>() is { } found ? found : transform.parent is null ? default : transform.parent.gameObject.GetComponentInParent<T>();
    internal IEnumerable<GameObject> Tree(bool includeInactive) => transform.Children.Where(c => includeInactive || c.gameObject.activeSelf).SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this);
    /// <summary>
    /// Runs only when called and ignores the enabled flag; Unity calls Update every frame on
    /// enabled behaviours only.
    /// </summary>
    public static void Update()
    {
        foreach (var component in Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).ToList()) Send(component, "Update");
    }
    internal static void Send(Component component, string message) =>
        component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public bool CompareTag(string tag) => gameObject.tag == tag;
}

public class Behaviour : Component { public bool enabled = true; }
public class MonoBehaviour : Behaviour { }

public class Transform : Component, IEnumerable<Transform>
{
    internal readonly List<Transform> Children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Vector3 position { get => parent is null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
    public Quaternion rotation { get => parent is null ? localRotation : parent.rotation * localRotation; set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value; }
    /// <summary>
    /// Only position and rotation are kept when worldPositionStays is true; Unity also keeps the
    /// world scale.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var (oldPosition, oldRotation) = (position, rotation);
        parent?.Children.Remove(this);
        parent = newParent;
        parent?.Children.Add(this);
        if (worldPositionStays) (position, rotation) = (oldPosition, oldRotation);
    }
    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(LossyScale, point);
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(rotation) * (point - position);
        var scale = LossyScale;
        return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }
    private Vector3 LossyScale => parent is null ? localScale : Vector3.Scale(parent.LossyScale, localScale);
    public bool IsChildOf(Transform other) => this == other || parent is not null && parent.IsChildOf(other);
    public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).Numerics.Length();
    internal System.Numerics.Vector3 Numerics => new(x, y, z);
    internal static Vector3 From(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Quaternion identity => new(0, 0, 0, 1);
    private System.Numerics.Quaternion Numerics => new(x, y, z, w);
    private static Quaternion From(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numerics * b.Numerics);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(System.Numerics.Vector3.Transform(v.Numerics, q.Numerics));
    public static Quaternion Inverse(Quaternion q) => From(System.Numerics.Quaternion.Inverse(q.Numerics));
    public static float Angle(Quaternion a, Quaternion b) => MathF.Acos(MathF.Min(1f, MathF.Abs(System.Numerics.Quaternion.Dot(a.Numerics, b.Numerics)))) * 360f / MathF.PI;
}

public static class Mathf { public static float Abs(float f) => Math.Abs(f); }
public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
}
public struct Bounds { public Vector3 center, extents; }
public class Collider : Behaviour
{
    public bool isTrigger;
    /// <summary>
    /// Unity gives the world bounding box of the collider's shape; here it is a box the size of the
    /// local scale around the position.
    /// </summary>
    public Bounds bounds => new() { center = transform.position, extents = transform.localScale * 0.5f };
}
public class Mesh : Object { }
public class Material : Object { }
public class Sprite : Object { }
public class MeshFilter : Component { public Mesh sharedMesh; }
public class MeshRenderer : Component { public Material[] sharedMaterials = Array.Empty<Material>(); }
public static class LayerMask
{
    private static readonly string[] Layers = { "Default", "piece", "piece_nonsolid", "static_solid", "character", "character_net", "character_ghost" };
    /// <summary>
    /// A name not in the list shifts by -1, which C# masks to 31, setting the top bit; Unity skips
    /// unknown names.
    /// </summary>
    public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, layer) => mask | 1 << Array.IndexOf(Layers, layer));
}
public enum QueryTriggerInteraction { Ignore = 1 }
public static class Physics
{
    public static void SyncTransforms() { }
    /// <summary>
    /// Physics queries here always find nothing and ComputePenetration always reports no overlap;
    /// Unity tests the scene's colliders.
    /// </summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Array.Empty<Collider>();
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Array.Empty<Collider>();
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        (direction, distance) = (default, 0f);
        return false;
    }
}
