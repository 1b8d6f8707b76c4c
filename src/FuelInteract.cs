/*
 * Lets a player add coal-type fuel to the networked object above this component, by interacting or
 * by using the item on it. The current fuel is read from the parent ZNetView's ZDO for the hover
 * text and the full check, while adding fuel consumes one item locally and sends an RPC for the
 * object to process.
 */
using UnityEngine;

public class FuelInteract : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$bg_msg_125";
    public string m_fuelItemName = "$item_coal";
    public float m_maxFuel = 10f;

    private ZNetView m_nview;

    void Awake()
    {
        this.m_nview = base.GetComponentInParent<ZNetView>();
    }

    /// <summary>
    /// Reads 0 when there is no valid network view.
    /// </summary>
    private float GetFuel()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat("fuel", 0f);
        }
        return 0f;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(this.m_name);
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        // The fuel shows with at most one decimal, for example "3.5/10".
        return Localization.instance.Localize(string.Format("{0} ({1:0.#}/{2})\n", this.m_name, GetFuel(), this.m_maxFuel) + BiomeGenerator.Loc.Text("bg_msg_126"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held interactions are ignored so keeping the key down does not feed fuel repeatedly.
        if (hold)
            return false;

        ItemDrop.ItemData itemData = user.GetInventory().GetItem(m_fuelItemName);
        if (itemData == null)
        {
            user.Message(MessageHud.MessageType.Center, BiomeGenerator.Loc.Text("bg_msg_127"));
            return false;
        }
        return this.AddFuel(user, itemData);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_name != this.m_fuelItemName)
        {
            return false;
        }
        return this.AddFuel(user, item);
    }

    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }

        // Only a full tank refuses; at 9.5 of 10 one more item is still accepted.
        if (GetFuel() >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, BiomeGenerator.Loc.Text("bg_msg_128"));
            return false;
        }

        // One item is taken before the RPC is sent; the fuel value is not changed here.
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);

        m_nview.InvokeRPC("RPC_AddFuel");

        user.Message(MessageHud.MessageType.Center, BiomeGenerator.Loc.Text("bg_msg_129"));
        return true;
    }
}
