// Stand-in for LethalLib, the plug-in that the add-on needs to make network prefabs and shop items:
// written for this repository from the add-on's calls. The add-on reaches it by reflection only.
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>();
            Prefabs.Add(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        // The shop list that the host reads: each item with its price in credits.
        public static readonly List<(Item item, int price)> ShopItems = new List<(Item, int)>();

        public static void RegisterShopItem(Item shopItem, int price) => ShopItems.Add((shopItem, price));
    }
}
