using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CaptainsHat;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CaptainsHat.Tests;

// Starts LethalLib and the plug-in once through the loader, as the host does: Harmony patches
// are per process. Everything it writes to standard output is kept.
public sealed class GameFixture
{
    public readonly StringWriter Output = new();
    public readonly string LoadLog;

    public GameFixture()
    {
        // The first load writes the settings with their defaults.
        if (Directory.Exists("BepInEx"))
            Directory.Delete("BepInEx", true);
        Console.SetOut(Output);
        Chainloader.Start(typeof(LethalLib.Plugin).Assembly, typeof(Plugin).Assembly);
        LoadLog = Output.ToString();
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

// Builds a scene for one test and takes it down afterwards, letting the plug-in see the round end.
[Collection("Game")]
public abstract class GameTest(GameFixture game) : IDisposable
{
    private readonly List<GameObject> created = new();
    protected readonly GameFixture Game = game;

    protected static PhysicsProp Hat => HatItem.Definition.spawnPrefab.GetComponent<PhysicsProp>();

    protected T Make<T>(string name) where T : Component
    {
        var gameObject = new GameObject(name);
        created.Add(gameObject);
        return gameObject.AddComponent<T>();
    }

    protected PlayerControllerB Player(string name, float x = 0f, bool hat = false)
    {
        var player = Make<PlayerControllerB>(name);
        player.playerUsername = name;
        player.isPlayerControlled = true;
        player.transform.position = new Vector3(x, 0f, 0f);
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.playerCollider = player.gameObject.AddComponent<BoxCollider>();
        player.gameplayCamera = Make<Camera>(name + " camera");
        player.gameplayCamera.transform.position = new Vector3(x, 1.6f, 0f);
        if (hat)
            player.ItemOnlySlot = Hat;
        return player;
    }

    protected StartOfRound Round(params PlayerControllerB[] players)
    {
        var round = Make<StartOfRound>("StartOfRound");
        round.allPlayerScripts = players;
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.Add(HatItem.Definition);
        return round;
    }

    protected MaskedPlayerEnemy Masked(float x)
    {
        var masked = Make<MaskedPlayerEnemy>("Masked");
        masked.transform.position = new Vector3(x, 0f, 0f);
        masked.creatureAnimator = masked.gameObject.AddComponent<Animator>();
        masked.agent = masked.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        return masked;
    }

    // Runs frames for the given game time and returns what was logged meanwhile.
    protected string Run(float seconds, float step = 0.1f)
    {
        int start = Game.Output.GetStringBuilder().Length;
        for (float time = 0f; time < seconds - 0.001f; time += step)
            Frame.Run(step);
        return Game.Output.ToString()[start..];
    }

    public void Dispose()
    {
        foreach (var gameObject in created)
            UnityEngine.Object.Destroy(gameObject);
        HatItem.Definition.grabSFX = HatItem.Definition.dropSFX = HatItem.Definition.pocketSFX = null;
        Run(1.1f);
    }
}
