// Sums that a structure takes from its pieces.
namespace SaveStructure.Core;

public static class StructureMath
{
    /// <summary>
    /// Calls costsOf once per piece and adds up each material; two pieces costing 2 Wood each give
    /// Wood 4, and no pieces give an empty map.
    /// </summary>
    public static Dictionary<string, int> TotalCosts(IEnumerable<SavedPiece> pieces, Func<string, IEnumerable<KeyValuePair<string, int>>> costsOf)
    {
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var piece in pieces)
            foreach (var (material, amount) in costsOf(piece.Prefab)) totals[material] = totals.GetValueOrDefault(material) + amount;
        return totals;
    }
}
