/*
 * Does the host's part and no more: creates a world as the host, loads this mod and the stand-ins
 * of the other mods through the loader's chainloader, wakes the item database so the definitions
 * are applied, lets one client peer join and leave, and shuts the network down. What it prints is
 * the plug-ins' log and the RPC names registered on the joining peer.
 */
using BepInEx.Bootstrap;
using System;
using System.Reflection;
using UnityEngine;

ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
net.m_isServer = true;
new GameObject("ZNetScene").AddComponent<ZNetScene>();

Chainloader.Start(Assembly.Load("SecondaryAttacks"), typeof(Vikings_Archer.VikingsArcherPlugin).Assembly,
    typeof(Hunter_Legacy.HunterLegacyPlugin).Assembly, typeof(PassiveTree.Plugin).Assembly);

GameObject database = new("ObjectDB");
database.SetActive(false);
ObjectDB objectDB = database.AddComponent<ObjectDB>();
objectDB.m_items.Add(Item("StaffFireball", "", false, false));
objectDB.m_items.Add(Item("StaffSkeleton", "", false, false));
objectDB.m_items.Add(Item("CrossbowArbalest", "bolt", true, false));
objectDB.m_items.Add(Item("BowHuntsman", "arrow", false, true));
database.SetActive(true);

ZNetPeer client = new("client.example", 2L);
net.OnNewConnection(client);
Console.WriteLine("Linked peer RPCs: " + string.Join(", ", client.m_rpc.m_functions.Keys));
net.Disconnect(client);
Console.WriteLine("RPCs after the peer left: " + client.m_rpc.m_functions.Count);
net.Shutdown();
UnityEngine.Object.Destroy(net.gameObject);

static GameObject Item(string name, string ammo, bool reload, bool bowDraw)
{
    GameObject prefab = new(name);
    ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_ammoType = ammo;
    shared.m_attack.m_requiresReload = reload;
    shared.m_attack.m_bowDraw = bowDraw;
    return prefab;
}
