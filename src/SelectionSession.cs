// The player's selection of pieces to save; nothing here starts one, so it is never active.
namespace SaveStructure;

internal sealed class SelectionSession
{
    internal bool Active { get; private set; }
    internal static bool HasHammer(Player player) => player.GetRightItem()?.m_shared.m_name == "$item_hammer";
}
