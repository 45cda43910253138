// Stand-in for the game's items and players (Item, ItemGroup, AllItemsList, GrabbableObject,
// PhysicsProp, PlayerControllerB, StartOfRound, GameNetworkManager): written for this repository
// from the plug-in's calls. The fields are the ones the plug-in sets or reads.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public sealed class ItemGroup : ScriptableObject { }

public sealed class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public float weight = 1f;
    public bool isScrap;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public bool disallowUtilitySlot;
    public bool requiresBattery;
    public int highestSalePercentage;
    public bool syncGrabFunction;
    public bool syncDiscardFunction;
    public string grabAnim;
    public string useAnim;
    public string pocketAnim;
    public string throwAnim;
    public float grabAnimationTime;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public bool allowDroppingAheadOfPlayer;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
}

public sealed class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

/// <summary>
/// GrabbableObject here holds only fields, unlike the game's class, which also has grab, discard
/// and per-frame falling code; nothing here moves or reacts by itself.
/// </summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable;
    public bool grabbableToEnemies;
    public MeshRenderer mainObjectRenderer;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public Vector3 originalScale;
    public float useCooldown;
}

public sealed class PhysicsProp : GrabbableObject { }

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Collider playerCollider;
    }
}
