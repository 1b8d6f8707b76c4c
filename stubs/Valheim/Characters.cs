// Plain stand-in for Valheim's characters and input: Character, Humanoid, Player, PlayerController, Inventory, ItemDrop, AI, HUD, camera, menu, ZInput and ZCursor.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Hud
{
    /// <summary>
    /// Always false here; in Valheim it reports whether the game's own radial menu is open.
    /// </summary>
    public static bool InRadial() => false;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    protected ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Interiors (dungeons) lie high above the world.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool InInterior() => InInterior(transform.position);

    public virtual bool IsPlayer() => false;

    /// <summary>
    /// Always false here, whereas Valheim's Character reports true once it has died.
    /// </summary>
    public bool IsDead() => false;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    /// <summary>Attacks started so far.</summary>
    public int m_attackCount;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Only counts the attack and always succeeds; Valheim's StartAttack checks the weapon,
        // stamina and any attack in progress, and can return false.
        m_attackCount++;
        return true;
    }
}

/// <summary>The player: the host sets its position through its transform and what it looks at through m_hovering.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_hovering;
    public GameObject m_placementGhost;
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;

    public static List<Player> GetAllPlayers()
    {
        List<Player> players = new List<Player>();
        foreach (Character character in GetAllCharacters())
            if (character is Player player) players.Add(player);
        return players;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in GetAllPlayers())
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    public static bool IsPlacementGhost(GameObject obj) =>
        obj != null && m_localPlayer != null && m_localPlayer.m_placementGhost == obj;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => ZNet.GetUID();

    public GameObject GetHoverObject() => m_hovering;

    public bool IsBiomeKnown(BiomeSector sector) => sector != null && m_knownBiome.Contains(sector.m_biome);

    public bool AddKnownBiome(Heightmap.Biome biome) => m_knownBiome.Add(biome);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Prints the localized text to the console instead of showing it on Valheim's message HUD.
        Console.WriteLine("[HUD] " + (Localization.instance != null ? Localization.instance.Localize(msg) : msg));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (ZInput.GetButtonDown("Attack")) m_queuedAttackTimer = 0.5f;
        if (ZInput.GetButtonDown("SecondaryAttack")) m_queuedSecondAttackTimer = 0.5f;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    /// <summary>Learns the biome it stands in; attacks and interacts with the hovered object on input.</summary>
    private void Update()
    {
        Vector3 position = transform.position;
        if (WorldGenerator.instance != null) AddKnownBiome(WorldGenerator.instance.GetBiome(position.x, position.z));
        if (this != m_localPlayer || !TakeInput()) return;
        PlayerAttackInput(Time.deltaTime);
        if (ZInput.GetButtonDown("Use") && m_hovering != null)
        {
            Interactable interactable = m_hovering.GetComponentInParent<Interactable>();
            interactable?.Interact(this, false, Input.GetKey(KeyCode.LeftShift));
        }
    }
}

public class PlayerController : MonoBehaviour
{
    public Vector3 m_moveDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();

    private void Update()
    {
        m_moveDir = Vector3.zero;
        if (!TakeInput()) return;
        if (Input.GetKey(KeyCode.W)) m_moveDir.z += 1f;
        if (Input.GetKey(KeyCode.S)) m_moveDir.z -= 1f;
        if (Input.GetKey(KeyCode.D)) m_moveDir.x += 1f;
        if (Input.GetKey(KeyCode.A)) m_moveDir.x -= 1f;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(item => item.m_shared.m_name == name);

    /// <summary>
    /// The quality and world-level arguments are ignored here, and only the first stack with the
    /// name is checked.
    /// </summary>
    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        ItemDrop.ItemData item = GetItem(name);
        if (item == null || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
}

/// <summary>The main camera: follows the local player's head, turned by the mouse.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    private float m_yaw;
    private float m_pitch;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.unscaledDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = Menu.IsVisible() ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = Menu.IsVisible();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector2 delta = ZInput.GetMouseDelta();
        m_yaw += delta.x;
        m_pitch = Mathf.Clamp(m_pitch - delta.y, -80f, 80f);
        transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        transform.position = player.transform.position + Vector3.up * 1.8f;
    }
}

/// <summary>The game menu, toggled by Escape.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        Console.WriteLine(m_visible ? "[Menu] open" : "[Menu] closed");
    }
}

/// <summary>Buttons by name over Input: Use is E, Attack and SecondaryAttack the mouse buttons, Map is M.</summary>
public static class ZInput
{
    /// <summary>
    /// Fixed keys only; unlike Valheim's ZInput, there is no rebinding and no gamepad.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse1 },
        { "Map", KeyCode.M }
    };

    private static int Mouse(KeyCode key) => key == KeyCode.Mouse0 ? 0 : key == KeyCode.Mouse1 ? 1 : -1;

    public static bool GetButton(string name)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode key)) return false;
        return Mouse(key) >= 0 ? Input.GetMouseButton(Mouse(key)) : Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode key)) return false;
        return Mouse(key) >= 0 ? Input.GetMouseButtonDown(Mouse(key)) : Input.GetKeyDown(key);
    }

    public static bool GetButtonUp(string name)
    {
        if (!s_buttons.TryGetValue(name, out KeyCode key)) return false;
        return Mouse(key) >= 0 ? Input.GetMouseButtonUp(Mouse(key)) : Input.GetKeyUp(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    /// <summary>
    /// Always zero here, as no gamepad is read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetJoyRightStick() => Vector2.zero;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool Visible { get; set; }

    public static void Show() => Visible = true;

    public static void Hide() => Visible = false;
}
