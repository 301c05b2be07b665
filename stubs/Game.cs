// Stand-in for the game's own classes, its registries and its placeholder content (blank prefabs, no art).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Dverger }
    private static readonly List<Character> characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_health = 100f, m_stamina = 100f, m_eitr;
    public Character m_lastAttacker;
    public Vector3 m_staggerDirection;
    public readonly List<string> m_messages = new List<string>();
    protected virtual void Awake() => characters.Add(this);
    protected virtual void OnDestroy() => characters.Remove(this);
    public static List<Character> GetAllCharacters() => characters;
    public Faction GetFaction() => m_faction;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);
    /// <summary>
    /// Only centre messages are kept, in m_messages, for the host to read; the game's Player shows
    /// its messages on screen instead of storing them.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (type == MessageHud.MessageType.Center) m_messages.Add(msg); }
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_lastAttacker = hit.m_attacker;
        // Pierce, chop and pickaxe damage come straight off health with no resistances, armour or
        // networking; the game's Character routes a hit through its owner and its damage
        // modifiers.
        m_health = Mathf.Max(0f, m_health - hit.m_damage.m_pierce - hit.m_damage.m_chop - hit.m_damage.m_pickaxe);
    }
    public void Stagger(Vector3 forceDirection) => m_staggerDirection = forceDirection;
}

public class VisEquipment
{
    public string m_rightItem = "";
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    private readonly VisEquipment m_visEquipment = new VisEquipment();
    private ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
    /// <summary>Host: equips an item; a weapon or tool goes into the right hand.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        var type = item.m_shared.m_itemType;
        // Armour only gets m_equipped set here, whereas the game's Humanoid also puts helmets,
        // chests and legs into their own slots.
        if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon && type != ItemDrop.ItemData.ItemType.Bow && type != ItemDrop.ItemData.ItemType.Tool) return;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item; m_visEquipment.m_rightItem = item.m_dropPrefab.name;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> players = new List<Player>();
    private static long nextId = 1000;
    private readonly long m_playerID = ++nextId;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_baseEitr;
    public EffectList m_placeEffect = new EffectList();
    protected override void Awake() { base.Awake(); m_faction = Faction.Players; players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => players;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// Always true here, whereas the game's Player refuses input while menus, chat or the console
    /// are open.
    /// </summary>
    private bool TakeInput() => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = m_baseHP; stamina = m_baseStamina; eitr = m_baseEitr; }
}

public class SEMan
{
    private readonly Character m_character;
    public SEMan(Character character) { m_character = character; }
    /// <summary>The status effects' regeneration multipliers; this game's have none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>Host: adds an item made from a prefab's ItemDrop.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        var item = new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab };
        m_inventory.Add(item);
        return item;
    }
}

[Serializable]
public class Attack
{
    public bool m_requiresReload;
    public float m_reloadTime;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Pickaxes, Crossbows }
}

public class PieceTable : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Tool }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime() => m_shared.m_attack != null && m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_setSize;
            public bool m_useDurability = true;
            public float m_durabilityPerLevel = 50f, m_armor, m_armorPerLevel;
            public Material m_armorMaterial;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
        }
    }
}

public class HitData
{
    public struct DamageTypes { public float m_pierce, m_chop, m_pickaxe; }
    public DamageTypes m_damage;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public int m_toolTier;
    public Collider m_hitCollider;
    public Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

[Serializable]
public class EffectList
{
    public GameObject[] m_prefabs = new GameObject[0];
    /// <summary>Places a copy of each effect prefab at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_prefabs.Select(prefab =>
        {
            var effect = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) effect.transform.SetParent(baseParent, true);
            effect.transform.localScale = Vector3.one * scale;
            return effect;
        }).ToArray();
    }
}

public class ZDO
{
    /// <summary>This game's session, which owns the ZDOs it creates.</summary>
    public static readonly long s_session = 1;
    public long m_owner = s_session;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public void Set(string name, long value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.s_session;
    public void Destroy() { m_zdo = null; Object.Destroy(gameObject); }
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new List<string>();
    public void SetTrigger(string name) => m_triggers.Add(name);
}

public class ZInput
{
    public static ZInput instance { get; set; }
    /// <summary>Host: the button pressed this frame.</summary>
    public string m_buttonDown;
    /// <summary>
    /// Compares the name with the one string the host sets, whereas the game's ZInput looks up the
    /// keys and gamepad buttons bound to that name.
    /// </summary>
    public static bool GetButtonDown(string name) => instance?.m_buttonDown == name;
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public int m_staminaFlashes, m_eitrFlashes;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void StaminaBarEmptyFlash() => m_staminaFlashes++;
    public void EitrBarEmptyFlash() => m_eitrFlashes++;
}

public class InventoryGui : MonoBehaviour
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Heightmap : MonoBehaviour { }

public class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    /// <summary>
    /// Moves in a straight line at constant velocity, with none of the gravity or hit detection of
    /// the game's Projectile.
    /// </summary>
    private void Update() => transform.position += m_vel * Time.deltaTime;
}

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

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
}

/// <summary>A destructible object: the given damage comes off its health, and at zero it is destroyed.</summary>
public abstract class DamageableObject : MonoBehaviour
{
    public float m_health = 100f;
    protected abstract float Taken(HitData hit);
    /// <summary>
    /// Health drops at once with no tool-tier check, resistance or networking, whereas the game's
    /// trees and rocks also ignore hits below their minimum tool tier.
    /// </summary>
    public void Damage(HitData hit) { m_health -= Taken(hit); if (m_health <= 0f) Object.Destroy(gameObject); }
}

public class WearNTear : DamageableObject
{
    public EffectList m_destroyedEffect = new EffectList();
    protected override float Taken(HitData hit) => hit.m_damage.m_pierce;
}

public class TreeBase : DamageableObject
{
    protected override float Taken(HitData hit) => hit.m_damage.m_chop;
}

public class MineRock : DamageableObject
{
    protected override float Taken(HitData hit) => hit.m_damage.m_pickaxe;
}

public class Turret : MonoBehaviour
{
    public EffectList m_shootEffect = new EffectList();
    public GameObject m_turretBody;
}

public class Incinerator : MonoBehaviour
{
    public EffectList m_lightningEffect = new EffectList();
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public List<(string item, int amount, int amountPerLevel)> m_resources;
}

/// <summary>Host: the game's registries of prefabs, items, recipes and status effects, its placeholder content and its world reset.</summary>
public static class Game
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>(), Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    public static GameObject GetPrefab(string name) => Prefabs.Concat(Items).LastOrDefault(p => p != null && p.name == name);

    /// <summary>Destroys every object of the last world and clears the engine's, the game's and the library's state.</summary>
    public static void Reset()
    {
        Host.Reset();
        Prefabs.Clear(); Items.Clear(); Recipes.Clear(); StatusEffects.Clear();
        InventoryGui.m_open = false; ZInput.instance = null;
        PrefabManager.Reset(); ItemManager.Reset();
    }

    /// <summary>Loads the blank prefabs that the mod asks for by name.</summary>
    public static void LoadContent()
    {
        var trap = MakePiece("piece_trap_troll");
        var model = Part(trap, "model");
        foreach (var mesh in new[] { "Base", "Arm1", "Arm2" }) Part(model, mesh, mesh);

        var dummy = MakePiece("piece_TrainingDummy");
        var visual = Part(dummy, "visual");
        visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = "TrainingDummy", states = new[] { "Idle", "Attack" },
            animationClips = new[] { new AnimationClip { name = "Idle" }, new AnimationClip { name = "Attack" } }
        };
        var root = Part(visual, "Root");
        var skin = Part(visual, "Body").AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = "dummy", bounds = new Bounds(Vector3.up, new Vector3(.6f, 2f, .6f)) };
        skin.sharedMaterial = Blank("dummy");
        skin.bones = new[] { root.transform }; skin.rootBone = root.transform;

        var turretPiece = MakePiece("piece_turret");
        var turret = turretPiece.AddComponent<Turret>();
        turret.m_shootEffect = Effect("fx_turret_fire");
        var frame = Part(turretPiece, "model");
        Part(frame, "Base", "Base"); Part(frame, "Neck", "Neck");
        turret.m_turretBody = Part(frame, "Body");
        Part(turret.m_turretBody, "Bow", "Bow"); Part(turret.m_turretBody, "Bolt", "turret_bolt_blackmetal");

        var shield = Part(MakePiece("piece_shieldgenerator"), "model");
        Part(shield, "Generator", "ShieldGenerator"); Part(shield, "Bubble", "ShieldSphere");

        var incinerator = MakePiece("incinerator");
        incinerator.AddComponent<Incinerator>().m_lightningEffect = Effect("fx_incinerator_lightning");
        incinerator.AddComponent<AudioSource>().clip = AudioClip.Create("incinerator_thunder", 88200, 1, 44100, false, null, null);
        Part(Part(incinerator, "model"), "Incinerator", "Incinerator");

        Prefabs.Add(Asset("digg_v2"));

        Item("Hammer", ItemDrop.ItemData.ItemType.Tool);
        var crossbow = Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow);
        crossbow.m_skillType = Skills.SkillType.Crossbows;
        crossbow.m_attack = new Attack { m_requiresReload = true, m_reloadTime = 4f };
        foreach (var hat in new[] { "HelmetHat3", "HelmetHat4", "HelmetCelebration", "HelmetLox", "HelmetMage", "HelmetAshlandsMediumHood", "HelmetDNMediumHood" })
            Item(hat, ItemDrop.ItemData.ItemType.Helmet);
        foreach (var chest in new[] { "ArmorHarvester1", "ArmorLoxChest", "ArmorMageChest", "ArmorAshlandsMediumChest", "ArmorDeepNorthMediumChest" })
            Item(chest, ItemDrop.ItemData.ItemType.Chest);
        foreach (var legs in new[] { "ArmorLeatherLegs", "ArmorBronzeLegs", "ArmorMageLegs", "ArmorLoxLegs", "ArmorAshlandsMediumlegs", "ArmorDeepNorthMediumlegs" })
            Item(legs, ItemDrop.ItemData.ItemType.Legs);
    }

    /// <summary>Raises the library's vanilla-prefabs event, as the library does once the game's prefabs are loaded.</summary>
    public static void PrefabsLoaded() => PrefabManager.RaiseVanillaPrefabsAvailable();

    private static GameObject Asset(string name) => new GameObject(name) { asset = true };

    private static GameObject Part(GameObject parent, string name, string mesh = null)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        if (mesh == null) return part;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh, bounds = new Bounds(Vector3.zero, Vector3.one) };
        part.AddComponent<MeshRenderer>().sharedMaterial = Blank(mesh);
        return part;
    }

    private static Material Blank(string name)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 4).ToArray()); texture.Apply();
        var material = new Material(Shader.Find("Standard")) { name = name };
        material.SetTexture("_MainTex", texture);
        return material;
    }

    private static EffectList Effect(string name)
    {
        var effect = Asset(name); Prefabs.Add(effect);
        return new EffectList { m_prefabs = new[] { effect } };
    }

    private static GameObject MakePiece(string name)
    {
        var piece = Asset(name); Prefabs.Add(piece);
        var info = piece.AddComponent<Piece>();
        info.m_icon = new Sprite { name = name }; info.m_placeEffect = Effect("fx_" + name + "_placed");
        piece.AddComponent<WearNTear>().m_destroyedEffect = Effect("fx_" + name + "_destroyed");
        return piece;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type)
    {
        var item = Asset(name); Items.Add(item);
        var drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        var shared = drop.m_itemData.m_shared;
        shared.m_name = name; shared.m_itemType = type; shared.m_icons = new[] { new Sprite { name = name } };
        if (type >= ItemDrop.ItemData.ItemType.Helmet && type <= ItemDrop.ItemData.ItemType.Legs) { shared.m_armor = 10f; shared.m_armorPerLevel = 2f; }
        Part(item, "model", name);
        return shared;
    }
}
