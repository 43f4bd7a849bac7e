// Copies a piece's looks and colliders into a structure's preview.
using UnityEngine;

namespace SaveStructure;

internal static class PreviewFactory
{
    /// <summary>
    /// Builds an empty root under parent with the piece's scale and, beneath it, one child per mesh
    /// filter and one per enabled solid collider, each posed relative to the piece's root; every
    /// cloned mesh goes into ownedMeshes for the caller to destroy.
    /// </summary>
    internal static GameObject CopyGeometry(GameObject piece, Transform parent, List<Mesh> ownedMeshes)
    {
        var copy = new GameObject(piece.name);
        copy.transform.SetParent(parent, false);
        copy.transform.localScale = piece.transform.localScale;
        foreach (var filter in piece.GetComponentsInChildren<MeshFilter>())
        {
            var part = Child(copy, piece, filter.transform);
            var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
            ownedMeshes.Add(mesh);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            // A filter with no renderer beside it gets no materials.
            part.AddComponent<MeshRenderer>().sharedMaterials = filter.GetComponent<MeshRenderer>()?.sharedMaterials ?? Array.Empty<Material>();
        }
        foreach (var collider in piece.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger))
            Child(copy, piece, collider.transform).AddComponent<Collider>();
        return copy;
    }

    private static GameObject Child(GameObject copy, GameObject piece, Transform source)
    {
        var child = new GameObject(source.gameObject.name);
        child.transform.SetParent(copy.transform, false);
        // An unturned, unscaled piece at (10, 0, 0) with a part at (12, 0, 0) gives the child
        // local position (2, 0, 0).
        child.transform.localPosition = piece.transform.InverseTransformPoint(source.position);
        child.transform.localRotation = Quaternion.Inverse(piece.transform.rotation) * source.rotation;
        return child;
    }
}
