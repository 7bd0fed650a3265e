// Stand-in for Valheim's interactable world objects (assembly_valheim), with the game's Interact signatures:
// Container, Door, Teleport, Trader, Vegvisir and TombStone take (character, hold, alt); ItemStand and
// OfferingBowl (user, hold, alt); Pickable, PickableItem, ItemDrop and ShipControlls (character, repeat, alt).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's interactables, but each one changes its own state directly and skips the
/// game's requirements, such as keys, offerings or carried items.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Container : MonoBehaviour, Interactable
{
    public bool m_inUse;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_inUse = true;
        return true;
    }
}

public class Door : MonoBehaviour, Interactable
{
    public bool m_open;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = !m_open;
        return true;
    }

    // Opens the door with its key.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        m_open = true;
        return true;
    }
}

public class Teleport : MonoBehaviour, Interactable
{
    public Teleport? m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Moves the character at once, with no loading and no check on carried items, while the
        // game refuses to teleport some items.
        if (hold || m_targetPoint == null) return false;
        character.transform.position = m_targetPoint.transform.position;
        return true;
    }
}

public class Trader : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance.Show(this);
        return true;
    }
}

public class Vegvisir : MonoBehaviour, Interactable
{
    public class VegvisrLocation
    {
        public string m_locationName = "", m_pinName = "";
        public Minimap.PinType m_pinType = Minimap.PinType.Boss;
    }

    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $piece_register_location");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (var location in m_locations)
            Minimap.instance.AddPin(transform.position, location.m_pinType, location.m_pinName, true, false);
        return true;
    }
}

public class TombStone : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid character, bool hold, bool alt) => GetComponent<Container>()?.Interact(character, hold, alt) ?? false;
}

public class ItemStand : MonoBehaviour, Interactable
{
    public class OrientationSettings { }

    public StatusEffect? m_guardianPower;
    public ItemDrop? m_visualItemDrop;
    public List<OrientationSettings> m_orientationSettings = new List<OrientationSettings>();
    public string m_attachedItem = "";

    public bool HaveAttachment() => m_attachedItem.Length > 0;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || m_guardianPower == null) return false;
        DelayedPowerActivation();
        return true;
    }

    public void DelayedPowerActivation() => Player.m_localPlayer?.SetGuardianPower(m_guardianPower!.name);
}

public class OfferingBowl : MonoBehaviour, Interactable
{
    public GameObject? m_bossPrefab;
    public Humanoid? m_interactUser;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        m_interactUser = user;
        InitiateSpawnBoss(transform.position + new Vector3(0f, 0f, 10f), false);
        return true;
    }

    // The altar's owner spawns the boss, then tells everyone the spawn began; another owner is asked over the network.
    public void InitiateSpawnBoss(Vector3 point, bool removeItemsFromInventory)
    {
        var nview = GetComponent<ZNetView>();
        if (nview != null && !nview.IsOwner())
        {
            ZLog.Log($"[OfferingBowl] sent RPC_SpawnBoss to {nview.GetZDO().GetOwner()}");
            return;
        }
        // removeItemsFromInventory is ignored, so no offering is taken from anyone, unlike the
        // game.
        Instantiate(m_bossPrefab!, point, Quaternion.identity);
        RPC_BossSpawnInitiated(ZNet.GetUID());
    }

    public void RPC_BossSpawnInitiated(long senderId) => ZLog.Log("[OfferingBowl] boss spawn initiated: " + m_bossPrefab?.name);
}

public class Pickable : MonoBehaviour, Interactable
{
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        return true;
    }
}

public class PickableItem : MonoBehaviour, Interactable
{
    public ItemDrop.ItemData m_itemData = new ItemDrop.ItemData();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        character.GetInventory().AddItem(m_itemData);
        Destroy(gameObject);
        return true;
    }
}

public class ShipControlls : MonoBehaviour, Interactable
{
    public Humanoid? m_user;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        m_user = character;
        return true;
    }
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public int m_maxConcurrentSources;
    float m_volumeModifier = 1f;
    bool m_playing;

    public void SetVolumeModifier(float v) => m_volumeModifier = v;
    public bool IsPlaying() => m_playing;
    public void Play() => m_playing = true;
    public void Stop() => m_playing = false;
}
