// Plays the host's part: the loader starts LethalLib and the plug-in, then a round runs with two
// players, the local one wearing the hat from the shop, and a masked enemy between them.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;

// Both assemblies are scanned in one pass so that the chainloader can order their plug-ins by
// declared dependency. A plug-in whose construction throws is logged and skipped, and the run goes
// on.
Chainloader.Start(typeof(LethalLib.Plugin).Assembly, Assembly.Load("CaptainsHat"));

// Single throws unless exactly one shop item was registered, so the run ends here if the plug-in
// added none or more than one.
var (hat, price) = Items.ShopItems.Single();
Console.WriteLine($"Shop: {hat.itemName} for {price} credits");

PlayerControllerB Player(string name, float x)
{
    var player = new GameObject(name).AddComponent<PlayerControllerB>();
    player.playerUsername = name;
    player.isPlayerControlled = true;
    player.transform.position = new Vector3(x, 0f, 0f);
    player.thisController = player.gameObject.AddComponent<CharacterController>();
    player.playerCollider = player.thisController;
    // The eye sits 1.6 up at the player's x. EnemyAI's line-of-sight checks measure range from
    // this camera, not from the feet.
    player.gameplayCamera = new GameObject(name + " camera").AddComponent<Camera>();
    player.gameplayCamera.transform.position = new Vector3(x, 1.6f, 0f);
    return player;
}

var local = Player("Ada", 0f);
var other = Player("Bo", 10f);
local.ItemOnlySlot = hat.spawnPrefab.GetComponent<GrabbableObject>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = local;

var comedy = ScriptableObject.CreateInstance<Item>();
comedy.itemName = "Comedy";
comedy.grabSFX = AudioClip.Create("ComedyGrab", 4410, 1, 44100, false);
comedy.dropSFX = AudioClip.Create("ComedyDrop", 4410, 1, 44100, false);
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.allPlayerScripts = new[] { local, other };
round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
round.allItemsList.itemsList.AddRange(new[] { hat, comedy });

// Nearer the hat wearer than the other player.
var masked = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
// At x = 4 it is 4 from Ada and 6 from Bo, so the stub's own closest-player pick, which compares
// feet positions, chooses Ada.
masked.transform.position = new Vector3(4f, 0f, 0f);
masked.creatureAnimator = masked.gameObject.AddComponent<Animator>();
masked.agent = masked.gameObject.AddComponent<NavMeshAgent>();

string chased = null;
// 180 frames of 1/60 s make three seconds. With AIIntervalTime at 0.2, the AI interval runs about
// 15 times.
for (int frame = 0; frame < 180; frame++)
{
    Frame.Run(1f / 60f);
    string now = masked.targetPlayer == null ? "nobody" : masked.targetPlayer.playerUsername;
    // Only changes are printed. Since chased starts as null, the first frame always prints, even
    // when the target is nobody.
    if (now != chased)
        Console.WriteLine($"{Time.time:0.00}s: the masked enemy chases {chased = now}");
}

Console.WriteLine("Hat sounds borrowed: " + hat.grabSFX?.name + ", " + hat.dropSFX?.name);
// Frame.Run clears GUI.Drawn at the start of each frame, so only the last frame's draws remain.
// Texture draws have null text and are filtered out.
foreach (var draw in GUI.Drawn.Where(draw => draw.text != null))
    Console.WriteLine($"Badge drawn: \"{draw.text}\" at ({draw.rect.x}, {draw.rect.y}), {draw.rect.width} x {draw.rect.height}");
