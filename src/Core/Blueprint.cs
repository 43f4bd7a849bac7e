// A saved structure: its name and each piece's prefab and place.
using System.Numerics;

namespace SaveStructure.Core;

public sealed class SavedPiece
{
    public string Prefab;
    public Vector3 Position;
    /// <summary>
    /// Identity stays when the JSON has no rotation, so such a piece is not turned.
    /// </summary>
    public Quaternion Rotation = Quaternion.Identity;
}

public sealed class Blueprint
{
    public string Id;
    public string Name;
    public List<SavedPiece> Pieces = new();

    /// <summary>
    /// Throws InvalidOperationException for the first rule broken, checked in this order; returns
    /// quietly when all hold.
    /// </summary>
    public void Validate(int maxPieces)
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException("The structure has no name.");
        // For example 'my-house_2' passes and 'my house' fails on the space; only ASCII letters
        // and digits count.
        if (string.IsNullOrEmpty(Id) || !Id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-'))
            throw new InvalidOperationException($"The file name '{Id}' may hold only letters, digits, '_' and '-'.");
        if (Pieces == null || Pieces.Count == 0) throw new InvalidOperationException("The structure has no pieces.");
        // A structure of exactly maxPieces pieces passes.
        if (Pieces.Count > maxPieces) throw new InvalidOperationException($"The structure has more than {maxPieces} pieces.");
        if (Pieces.Any(p => string.IsNullOrWhiteSpace(p?.Prefab))) throw new InvalidOperationException("A piece has no prefab.");
    }
}
