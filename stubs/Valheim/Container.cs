/*
 * Stand-in for Valheim's Container, a chest. Its inventory is saved to its ZDO under
 * ZDOVars.s_items whenever it changes, and loaded from there when the chest spawns. AddDefaultItems
 * puts in the chest's default drops and marks the ZDO; RPC_RequestOpen is a player's request to
 * open it, granted to the owner peer when the player has access.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    /// <summary>A private chest opens only for the player who built it.</summary>
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public Piece m_piece;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        // Every chest here has a grid of 5 by 2.
        m_inventory = new Inventory(name, null, 5, 2);
        byte[] saved = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (saved != null)
            m_inventory.Load(new ZPackage(saved));
        m_inventory.m_onChanged = Save;
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
            m_inventory.AddItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner())
            m_inUse = CheckAccess(playerID);
    }

    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || (m_piece != null && m_piece.m_creator == playerID);
}
