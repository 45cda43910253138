/*
 * Creates the hat's network prefab and registers it as a LethalLib shop item. Register builds the
 * prefab, gives it a name-derived network id, and adds physics, audio, marker components and the
 * HatModel geometry. It then fills the static Item definition that both the PhysicsProp and the
 * shop listing point to, and LoadIcon supplies that definition's inventory sprite.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CaptainsHat.V2;

internal static class HatItem {
    internal static Item Definition = null!;
    internal static void Register() {
        // LethalLib members are found by reflection in the loaded plugin's assembly; nameof only
        // supplies their names.
        Assembly lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        string prefabName = "fenvalio.rocketbeer.Bottle.v1";
        GameObject prefab = (GameObject)lethalLib.GetType("LethalLib.Modules.NetworkPrefabs")
            .GetMethod(nameof(NetworkPrefabs.CreateNetworkPrefab), new[] { typeof(string) })!
            .Invoke(null, new object[] { prefabName })!;
        // This follows the FNV-1a pattern in wrapping 32-bit arithmetic, so the id depends only on
        // the name and matches on every client that runs this code.
        uint hash = 2166136261;
        foreach (char c in prefabName) hash = (hash ^ c) * 16777619;
        // Netcode matches spawned objects to prefabs by GlobalObjectIdHash, so this stable value
        // replaces whatever the created prefab had.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(prefab.GetComponent<NetworkObject>(), hash);
        prefab.tag = "PhysicsProp"; prefab.layer = LayerMask.NameToLayer("Props");
        var body = prefab.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.mass = 0.4f;
        var collider = prefab.AddComponent<BoxCollider>(); collider.center = new(0, 0.09f, -0.025f); collider.size = new(0.34f, 0.20f, 0.37f);
        var source = prefab.AddComponent<AudioSource>(); source.playOnAwake = false;
        prefab.AddComponent<CaptainsHatMarker>();
        var model = HatModel.Build(prefab.transform);
        // The definition has to exist before the PhysicsProp below references it and before it is
        // registered.
        Definition = ScriptableObject.CreateInstance<Item>();
        Definition.name = "RocketHatItem";
        Definition.itemName = "Captain's hat"; Definition.itemId = 847291; Definition.spawnPrefab = prefab; Definition.creditsWorth = 100; Definition.weight = 1f; Definition.isScrap = false;
        Definition.twoHanded = Definition.twoHandedAnimation = false;
        Definition.grabAnim = Definition.throwAnim = Definition.useAnim = Definition.pocketAnim = "";
        Definition.grabAnimationTime = 0;
        Definition.canBeGrabbedBeforeGameStart = true;
        Definition.disallowUtilitySlot = false; Definition.requiresBattery = false; Definition.highestSalePercentage = 0;
        Definition.syncGrabFunction = Definition.syncDiscardFunction = true;
        Definition.toolTips = Array.Empty<string>(); Definition.spawnPositionTypes = new(); Definition.meshVariants = Array.Empty<Mesh>();
        Definition.materialVariants = Array.Empty<Material>(); Definition.clinkAudios = Array.Empty<AudioClip>();
        Definition.positionOffset = new(0.02f, 0.025f, -0.04f); Definition.rotationOffset = new(-12, 0, -10); Definition.restingRotation = Vector3.zero; Definition.verticalOffset = 0.015f;
        Definition.allowDroppingAheadOfPlayer = true;
        Definition.itemIcon = LoadIcon();
        var prop = prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = Definition; prop.grabbable = prop.grabbableToEnemies = true; prop.mainObjectRenderer = model;
        prop.propBody = body; prop.propColliders = new Collider[]{collider}; prop.originalScale = Vector3.one; prop.useCooldown = 0.1f;
        // The price is 100, the same as creditsWorth.
        lethalLib.GetType("LethalLib.Modules.Items").GetMethod(nameof(Items.RegisterShopItem), new[] { typeof(Item), typeof(int) })!.Invoke(null, new object[] { Definition, 100 });
    }
    private static Sprite LoadIcon() {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("CaptainsHat.icon.png")!;
        // Stream.Read may return fewer bytes than requested, so reading loops until the buffer
        // fills; a zero return before that means the resource ended early.
        var data = new byte[stream.Length]; for (int n=0,r;n<data.Length;n+=r) if ((r=stream.Read(data,n,data.Length-n))==0) throw new InvalidOperationException("Incomplete captain's hat icon resource.");
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the texture to the PNG's own size, so the sprite rect below uses the
        // loaded dimensions, with 256 pixels per unit and a centred pivot.
        if (!ImageConversion.LoadImage(texture, data)) throw new InvalidOperationException("Could not load captain's hat icon.");
        return Sprite.Create(texture, new(0, 0, texture.width, texture.height), new(.5f, .5f), 256);
    }
}
