/*
 * Test helpers: a world of the game stand-in (network session, scene, item database) with the
 * plug-ins started through the loader's chainloader as the game starts them, and loaded objects
 * with their ZDOs. The log is read from the console, where the loader's log sources write.
 */
using BepInEx;
using BepInEx.Bootstrap;
using SecondaryAttacks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class TestWorld : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly List<GameObject> _objects = new();
    internal readonly StringWriter Log = new();
    internal readonly ZNet Net;
    internal readonly ZNetScene Scene;

    /// <summary>
    /// definitions, when given, is written as the definitions file before the start.
    /// </summary>
    internal TestWorld(bool server = true, string definitions = null, params Assembly[] mods)
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("sa-tests").FullName;
        if (definitions != null)
        {
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SecondaryAttacks.yaml"), definitions);
        }
        Console.SetOut(Log);
        Net = new GameObject("ZNet").AddComponent<ZNet>();
        Net.m_isServer = server;
        Scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        Chainloader.Start(mods.Append(typeof(SecondaryAttacksPlugin).Assembly).ToArray());
    }

    /// <summary>
    /// Wakes an item database holding the weapons of the default definitions, as a world load
    /// does; BowHuntsman is the bow-draw bow.
    /// </summary>
    internal ObjectDB WakeObjectDB()
    {
        GameObject database = Track(new GameObject("ObjectDB"));
        database.SetActive(false);
        ObjectDB objectDB = database.AddComponent<ObjectDB>();
        foreach (string name in new[] { "StaffFireball", "StaffSkeleton", "CrossbowArbalest", "BowHuntsman" })
        {
            GameObject prefab = Track(new GameObject(name));
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_ammoType = name == "CrossbowArbalest" ? "bolt" : name == "BowHuntsman" ? "arrow" : "";
            shared.m_attack.m_requiresReload = name == "CrossbowArbalest";
            shared.m_attack.m_bowDraw = name == "BowHuntsman";
            objectDB.m_items.Add(prefab);
        }
        database.SetActive(true);
        return objectDB;
    }

    internal static ItemDrop.ItemData Weapon(string name) =>
        ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    /// <summary>
    /// A loaded object of the prefab, with a ZDO owned by owner; the prefab is registered in the
    /// scene with the same components.
    /// </summary>
    internal T Spawn<T>(string prefab, long owner, params Type[] more) where T : Component
    {
        if (Scene.m_prefabs.All(p => p.name != prefab))
        {
            GameObject template = Track(new GameObject(prefab));
            foreach (Type type in more.Prepend(typeof(T)))
            {
                template.AddComponent(type);
            }
            Scene.m_prefabs.Add(template);
        }
        ZDO zdo = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode());
        zdo.SetOwner(owner);
        GameObject instance = Track(new GameObject(prefab));
        ZNetView view = instance.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        Scene.m_instances[zdo] = view;
        foreach (Type type in more)
        {
            instance.AddComponent(type);
        }
        return instance.AddComponent<T>();
    }

    private GameObject Track(GameObject gameObject)
    {
        _objects.Add(gameObject);
        return gameObject;
    }

    public void Dispose()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.Reverse())
        {
            UnityEngine.Object.Destroy(info.Instance);
        }
        Chainloader.PluginInfos.Clear();
        _objects.ForEach(UnityEngine.Object.Destroy);
        UnityEngine.Object.Destroy(Net.gameObject);
        Player.m_localPlayer = null;
        Console.SetOut(_console);
    }
}
