/*
 * Builds the hat's network prefab at load time and registers it as a purchasable shop item through
 * LethalLib, which it reaches by reflection rather than by a compile-time reference. Register
 * creates the prefab and pins its network id to a hash of the prefab name. It then adds physics,
 * audio and pass-through components, attaches the generated model from HatModel, and fills an Item
 * definition. The PhysicsProp is added only once Definition is complete, because it receives that
 * definition and the crown renderer. Shop registration comes last, after nothing on the prefab
 * changes any more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CaptainsHat;

internal static class HatItem
{
    /// <summary>
    /// The prefab name is also the input to the network id hash, so changing it changes the id that
    /// every client must agree on.
    /// </summary>
    private const string PrefabName = "fenvalio.rocketbeer.Bottle.v1";
    /// <summary>
    /// Used both as the item's credit worth and as the price passed to RegisterShopItem.
    /// </summary>
    private const int Price = 100;

    /// <summary>
    /// Assigned once by Register and null until then, so anything reading it must run after
    /// registration.
    /// </summary>
    internal static Item Definition = null!;

    internal static void Register()
    {
        // Indexing PluginInfos fails if no plugin with this key is loaded, so registration assumes
        // LethalLib loaded first.
        var lethalLibPlugin = Chainloader.PluginInfos["evaisa.lethallib"].Instance;
        var lethalLib = lethalLibPlugin.GetType().Assembly;
        // The exact parameter-type arrays select the overloads taking a single string and an
        // (Item, int) pair.
        var createNetwork = lethalLib.GetType("LethalLib.Modules.NetworkPrefabs")!.GetMethod(
            "CreateNetworkPrefab", [typeof(string)])!;
        var registerShop = lethalLib.GetType("LethalLib.Modules.Items")!.GetMethod(
            "RegisterShopItem", [typeof(Item), typeof(int)])!;
        // The network id is the FNV-1a hash of the prefab name, written
        // into the private field directly.
        var hat = (GameObject)createNetwork.Invoke(null, [PrefabName])!;
        // The hash depends only on the name, so every client computes the same id for this prefab.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
            .SetValue(hat.GetComponent<NetworkObject>(), Fnv1a(PrefabName));
        hat.tag = "PhysicsProp";
        // Set before the model is built, because HatModel.Build copies the root's layer onto every
        // child mesh object.
        hat.layer = LayerMask.NameToLayer("Props");

        var body = hat.AddComponent<Rigidbody>();
        // A kinematic body with gravity off is never moved by forces, only by setting its pose
        // directly.
        body.isKinematic = true;
        body.useGravity = false;
        body.mass = 0.4f;

        var collider = hat.AddComponent<BoxCollider>();
        // In local metres the box spans heights 0.08 ± 0.075, that is from 0.005 to 0.155.
        collider.center = new Vector3(0, 0.08f, -0.016f);
        collider.size = new Vector3(0.33f, 0.15f, 0.36f);

        var audio = hat.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        hat.AddComponent<CaptainsHatMarker>();
        // HatPassThrough caches the colliders on this object, which includes the box added above.
        hat.AddComponent<HatPassThrough>();

        // Returns the crown's renderer, which becomes mainObjectRenderer below.
        var renderer = HatModel.Build(hat.transform);

        Definition = ScriptableObject.CreateInstance<Item>();
        Definition.name = "RocketHatItem";
        Definition.itemName = "Captain's hat";
        Definition.itemId = 847291;
        Definition.spawnPrefab = hat;
        Definition.creditsWorth = Price;
        Definition.weight = 1.0f;
        Definition.isScrap = false;
        Definition.twoHanded = false;
        Definition.twoHandedAnimation = false;
        Definition.canBeGrabbedBeforeGameStart = true;
        Definition.disallowUtilitySlot = false;
        Definition.requiresBattery = false;
        Definition.highestSalePercentage = 0;
        Definition.syncGrabFunction = true;
        Definition.syncDiscardFunction = true;
        Definition.grabAnim = "";
        Definition.useAnim = "";
        Definition.pocketAnim = "";
        Definition.throwAnim = "";
        Definition.grabAnimationTime = 0;
        Definition.toolTips = Array.Empty<string>();
        Definition.spawnPositionTypes = new List<ItemGroup>();
        Definition.meshVariants = Array.Empty<Mesh>();
        Definition.materialVariants = Array.Empty<Material>();
        Definition.clinkAudios = Array.Empty<AudioClip>();
        Definition.positionOffset = new Vector3(0.02f, 0.025f, -0.04f);
        Definition.rotationOffset = new Vector3(-12f, 0, -10f);
        Definition.restingRotation = Vector3.zero;
        Definition.verticalOffset = 0.015f;
        Definition.allowDroppingAheadOfPlayer = true;
        // LoadIcon throws if the resource is missing or unreadable, which aborts the whole
        // registration.
        Definition.itemIcon = LoadIcon();

        var component = hat.AddComponent<PhysicsProp>();
        component.itemProperties = Definition;
        component.grabbable = true;
        component.grabbableToEnemies = true;
        component.mainObjectRenderer = renderer;
        component.propBody = body;
        // Only the box is listed, because the generated child meshes carry no colliders.
        component.propColliders = new Collider[] { collider };
        component.originalScale = Vector3.one;
        component.useCooldown = 0.1f;

        // Runs last, with the definition and prefab fully configured.
        registerShop.Invoke(null, [Definition, Price]);
    }

    /// <summary>
    /// Each UTF-16 code unit is XORed into the hash, which is then multiplied by the prime. The
    /// uint product wraps modulo 2^32 in the default unchecked context. An empty string returns the
    /// starting value unchanged.
    /// </summary>
    private static uint Fnv1a(string text)
    {
        var hash = 2166136261u;
        foreach (var character in text)
        {
            hash = (hash ^ character) * 16777619u;
        }

        return hash;
    }

    private static Sprite LoadIcon()
    {
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CaptainsHat.icon.png")
                           ?? throw new InvalidOperationException("Captain's hat icon resource is missing.");

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the PNG's
        // own dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, memory.ToArray()))
        {
            throw new InvalidOperationException("Could not load captain's hat icon.");
        }

        // The sprite's pivot is at its centre, at 256 pixels per unit.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 256f);
    }
}
