/*
 * Checks the load log the fixture kept: the plug-in must report seven patched methods in the
 * assembly holding EnemyAI, with no failed patch and no error.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CaptainsHat.Tests;

public sealed class LoadTests(GameFixture game) : GameTest(game)
{
    [Fact]
    public void Loads_and_patches_every_game_method_it_names()
    {
        int patched = Harmony.GetAllPatchedMethods().Count(method => method.DeclaringType.Assembly == typeof(EnemyAI).Assembly);

        Assert.Equal(7, patched);
        Assert.Contains("[Info   :Captain's Hat] Captain's Hat 0.2.5 loaded with " + patched + " patched methods.", Game.LoadLog);
        Assert.DoesNotContain("Could not patch", Game.LoadLog);
        Assert.DoesNotContain("Error", Game.LoadLog);
    }
}
