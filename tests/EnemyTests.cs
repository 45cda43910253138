/*
 * Checks, through the patched enemy code, that a living player carrying the hat in an inventory or
 * utility slot is skipped by targeting, collision, hearing and line of sight. It also checks that
 * masked enemies drop such a player or never take one as a target. Each test builds its players,
 * round and enemies with the shared GameTest helpers, so a round exists only where Round was
 * called. Two tests feed hand-built instruction lists to the line-of-sight transpiler: code of an
 * unexpected shape must stay untouched, with a warning logged.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CaptainsHat.Tests;

public sealed class EnemyTests(GameFixture game) : GameTest(game)
{
    [Fact]
    public void Targeting_passes_over_a_protected_player()
    {
        var wearer = Player("Ada", hat: true);
        var other = Player("Bo");
        // A dead player is not targetable even while holding the hat.
        var dead = Player("Cy", hat: true);
        dead.isPlayerDead = true;
        var enemy = Make<EnemyAI>("Enemy");

        Assert.False(enemy.PlayerIsTargetable(wearer));
        Assert.True(enemy.PlayerIsTargetable(other));
        Assert.False(enemy.PlayerIsTargetable(dead));
    }

    [Fact]
    public void Protection_needs_a_living_player_with_the_hat_in_a_slot()
    {
        var inventory = Player("Ada");
        // Index 2 is reported one-based, as inventory slot 3, by Describe below.
        inventory.ItemSlots[2] = Hat;
        var dead = Player("Bo", hat: true);
        dead.isPlayerDead = true;
        var otherItem = Player("Cy");
        otherItem.ItemOnlySlot = Make<PhysicsProp>("Shovel");
        // An item whose properties are not the hat's definition gives no protection, even in the
        // utility slot.
        otherItem.ItemOnlySlot.itemProperties = ScriptableObject.CreateInstance<Item>();
        var noSlots = Player("Di");
        // A null slot array must read as unprotected.
        noSlots.ItemSlots = null;

        Assert.True(Protection.IsProtected(inventory));
        Assert.Equal("inventory slot 3", Protection.Describe(inventory));
        Assert.Equal("utility slot", Protection.Describe(Player("Ed", hat: true)));
        Assert.False(Protection.IsProtected(dead));
        Assert.False(Protection.IsProtected(otherItem));
        Assert.False(Protection.IsProtected(noSlots));
        // A null player reads as unprotected, and Describe gives null where no hat is found.
        Assert.False(Protection.IsProtected(null));
        Assert.Null(Protection.Describe(otherItem));
    }

    [Fact]
    public void Touching_a_protected_player_finds_no_player()
    {
        var wearer = Player("Ada", hat: true);
        var other = Player("Bo");
        var enemy = Make<EnemyAI>("Enemy");

        // The collision check returns the touched player, or null when that player wears the hat.
        Assert.Null(enemy.MeetsStandardPlayerCollisionConditions(wearer.playerCollider));
        Assert.Same(other, enemy.MeetsStandardPlayerCollisionConditions(other.playerCollider));
    }

    [Theory]
    [InlineData(1.5f, false)]
    [InlineData(2f, false)]
    [InlineData(2.5f, true)]
    public void Hearing_skips_a_noise_within_two_units_of_a_protected_player(float distance, bool heard)
    {
        // Ada wears the hat at the origin and Bo stands ten units away, so the noise's x is its
        // distance from Ada. At 1.5 and 2 it falls within the two-unit radius and is dropped; at
        // 2.5 it falls outside and the enemy moves towards it.
        Round(Player("Ada", hat: true), Player("Bo", x: -10f));
        var enemy = Make<EnemyAI>("Enemy");

        enemy.DetectNoise(new Vector3(distance, 0f, 0f), 1f);

        Assert.Equal(heard, enemy.moveTowardsDestination);
    }

    [Fact]
    public void Hearing_without_a_round_reaches_the_enemy()
    {
        // No Round is made, so the hearing check finds no protected player and the noise is heard.
        var enemy = Make<EnemyAI>("Enemy");

        enemy.DetectNoise(Vector3.zero, 1f);

        Assert.True(enemy.moveTowardsDestination);
    }

    [Fact]
    public void Line_of_sight_passes_over_a_protected_player()
    {
        // The wearer at x 1 is nearer than Bo at x 5, so both checks pick the wearer once the hat
        // leaves the utility slot.
        var wearer = Player("Ada", x: 1f, hat: true);
        var other = Player("Bo", x: 5f);
        Round(wearer, other);
        var enemy = Make<EnemyAI>("Enemy");

        Assert.Same(other, enemy.CheckLineOfSightForPlayer());
        Assert.Same(other, enemy.CheckLineOfSightForClosestPlayer());
        wearer.ItemOnlySlot = null;
        Assert.Same(wearer, enemy.CheckLineOfSightForPlayer());
        Assert.Same(wearer, enemy.CheckLineOfSightForClosestPlayer());
    }

    [Fact]
    public void Line_of_sight_code_of_another_shape_stays_as_it_was()
    {
        // The dynamic method is never completed or run; only its IL generator is handed to the
        // patch code.
        var generator = new DynamicMethod("Sight", typeof(void), null).GetILGenerator();
        var camera = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "gameplayCamera");
        // Reads StartOfRound.Instance.allPlayerScripts[local 0].gameplayCamera, with no increment
        // of that index after it.
        var noIncrement = new List<CodeInstruction>
        {
            new(OpCodes.Call, AccessTools.PropertyGetter(typeof(StartOfRound), "Instance")),
            new(OpCodes.Ldfld, AccessTools.Field(typeof(StartOfRound), "allPlayerScripts")),
            new(OpCodes.Ldloc_0),
            new(OpCodes.Ldelem_Ref),
            new(OpCodes.Ldfld, camera),
            new(OpCodes.Ret)
        };
        // Reads no player camera at all.
        var noCamera = new List<CodeInstruction> { new(OpCodes.Ldarg_0), new(OpCodes.Ret) };

        // A refused list must stay unchanged: still six instructions, and no label added to the
        // final Ret.
        Assert.False(LineOfSightPatch.TryInsertSkip(noIncrement, generator));
        Assert.Equal(6, noIncrement.Count);
        Assert.Empty(noIncrement[5].labels);
        Assert.False(LineOfSightPatch.TryInsertSkip(noCamera, generator));

        // Marks the log length now, so only a warning from this call can satisfy the assertion
        // below.
        int start = Game.Output.GetStringBuilder().Length;
        var result = LineOfSightPatch.Transpiler(noCamera, generator, AccessTools.Method(typeof(EnemyAI), "DoAIInterval"));
        // On failure the transpiler returns the very list it was given, so the method runs
        // unpatched.
        Assert.Same(noCamera, result);
        Assert.Contains("[Warning:Captain's Hat] Could not patch DoAIInterval;", Game.Output.ToString()[start..]);
    }

    [Fact]
    public void Masked_enemy_drops_the_chase_of_a_player_who_puts_the_hat_on()
    {
        // Ada starts without the hat, so half a second of frames lets the masked enemy at x 3 take
        // her as its target.
        var wearer = Player("Ada");
        Round(wearer);
        var masked = Masked(3f);
        Run(0.5f);
        Assert.Same(wearer, masked.targetPlayer);

        wearer.ItemOnlySlot = Hat;
        // One AI interval after the hat goes into the utility slot is enough to drop the chase and
        // return to state 0.
        masked.DoAIInterval();

        Assert.Null(masked.targetPlayer);
        Assert.False(masked.movingTowardsTargetPlayer);
        Assert.Equal(0, masked.currentBehaviourStateIndex);
    }

    [Fact]
    public void Masked_enemy_keeps_its_chase_when_not_owner_or_killing()
    {
        var wearer = Player("Ada");
        Round(wearer);
        var client = Masked(3f);
        var killer = Masked(3f);
        Run(0.5f);
        // The client copy is no longer owner, and the killer is mid kill animation through its
        // private field. Neither may drop its target, and the killer stays in state 1.
        client.IsOwner = false;
        AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation").SetValue(killer, true);

        wearer.ItemOnlySlot = Hat;
        client.DoAIInterval();
        killer.DoAIInterval();

        Assert.Same(wearer, client.targetPlayer);
        Assert.Same(wearer, killer.targetPlayer);
        Assert.Equal(1, killer.currentBehaviourStateIndex);
    }

    [Fact]
    public void Masked_enemy_never_picks_a_protected_player()
    {
        // The wearer at x 2 is one unit from the enemy at x 3 and Bo is seven, yet Bo is chosen.
        // Once Bo is dead no one is left, so the target is null and the state returns to 0.
        var wearer = Player("Ada", x: 2f, hat: true);
        var other = Player("Bo", x: 10f);
        Round(wearer, other);
        var masked = Masked(3f);

        Run(1f);

        Assert.Same(other, masked.targetPlayer);
        other.isPlayerDead = true;
        Run(1f);
        Assert.Null(masked.targetPlayer);
        Assert.Equal(0, masked.currentBehaviourStateIndex);
    }
}
