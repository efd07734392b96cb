/*
 * Stand-in for the game's characters, items and attacks: plain objects whose fields hold values
 * and whose methods store and return them. An attack is a clone of the weapon's primary or
 * secondary attack template; firing a burst spawns one projectile per shot. Every method that a
 * patch targets and that stand-in code calls is kept from inlining.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None,
        Sneak
    }
}

public class SEMan
{
    private readonly List<int> m_statusEffects = new();

    public SEMan(Character character)
    {
    }

    public void AddStatusEffect(int nameHash, bool resetTime = false)
    {
        if (!m_statusEffects.Contains(nameHash))
        {
            m_statusEffects.Add(nameHash);
        }
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);

    /// <summary>
    /// The stand-in's status effects carry no damage modifiers, so the damage stays as it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref float damage)
    {
    }
}

/// <summary>
/// Add the ZNetView to the game object before the character, which picks it up when it wakes.
/// </summary>
public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;
}

public class BaseAI : MonoBehaviour
{
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;

    /// <summary>
    /// Clones the held weapon's primary or secondary attack template and starts the clone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = m_rightItem;
        Attack template = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public long m_playerID;
    public bool m_queuedChain;
    public ItemDrop.ItemData m_weaponLoaded;
    public readonly Dictionary<Skills.SkillType, float> m_skillRaises = new();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>
    /// A loaded player with that id, or null.
    /// </summary>
    public static Player GetPlayer(long playerID) => s_players.Find(p => p.m_playerID == playerID);

    public long GetPlayerID() => m_playerID;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) =>
        m_skillRaises[skill] = m_skillRaises.GetValueOrDefault(skill) + value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveQueuedChain() => m_queuedChain;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetLoadedWeapon() => m_weaponLoaded = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;

    /// <summary>
    /// Loads a weapon that needs reloading at once; the stand-in has no reload time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && m_weaponLoaded != weapon)
        {
            SetWeaponLoaded(weapon);
        }
    }
}

public class Attack
{
    public bool m_bowDraw;
    public bool m_requiresReload;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_attackEitr;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_projectileBurstsFired;

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_projectileBurstsFired = 0;
        return true;
    }

    /// <summary>
    /// The stand-in attack keeps no running state to end.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() => FireProjectileBurst();

    /// <summary>
    /// The stand-in has no positions; the call marks where the game picks a spawn point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint()
    {
    }

    /// <summary>
    /// Spawns one projectile per shot and counts the burst; the count turns back to zero once
    /// every burst of the attack has been fired.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GetProjectileSpawnPoint();
        for (int i = 0; i < m_projectiles; i++)
        {
            new GameObject("projectile").AddComponent<Projectile>().Setup(m_character, m_weapon);
        }
        if (++m_projectileBurstsFired >= m_projectileBursts)
        {
            m_projectileBurstsFired = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_weapon = item;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    private void Awake() => m_itemData.m_dropPrefab = gameObject;

    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public class SharedData
        {
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public string m_ammoType = "";
        }
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}
