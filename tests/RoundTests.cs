/*
 * Checks that loading applies every patch and adds the overlay, and that a round start builds the
 * card pools, loads the save and opens only the unlocked paid routes.
 */
using System.Linq;
using HarmonyLib;
using LethalLevelLoader;
using RENLELIO.Gift;
using Xunit;

public class RoundTests
{
    [Fact]
    public void LoadAppliesEveryPatchClassAndAddsTheOverlay()
    {
        Assert.Contains("RalmeNo loaded", Game.Log);
        Assert.DoesNotContain("skipped", Game.Log);
        // Counts the methods patched under the plug-in's Harmony id, so a patch class that failed
        // to apply would lower it.
        Assert.Equal(30, new Harmony("renlelio.gift").GetPatchedMethods().Count());
        Assert.NotNull(Plugin.I.GetComponent<VoteUI>());
    }

    [Fact]
    public void RoundStartBuildsThePoolsLoadsTheSaveAndMatchesTheRoutes()
    {
        // Holds a duplicate card and an id, gone, that no pool has; the load keeps the duplicate
        // and drops the unknown id.
        var save = Game.Save("RalmeNo_Ids=f_spd1,f_spd1,b_calm,gone", "RalmeNo_Moons=Cinder", "RalmeNo_Rerolls=3", "RalmeNo_SkipCurse=True");
        // Owned before the start and absent afterwards, since the load replaces the owned list.
        Plugin.Owned.Add(Plugin.ById("b_throw"));
        using var w = Game.Start(save: save);
        // 5 vanilla enemies with 3 cards each, 1 modded unlock; 5 priced store items; 3 paid moons.
        Assert.Equal(16, Plugin.All.Count(c => c.EnemyName != null));
        Assert.Single(Plugin.All, c => c.UnlockEnemy && c.EnemyName == "Gremlin");
        Assert.Equal(5, Plugin.All.Count(c => c.Id.StartsWith("i_")));
        Assert.Equal(new[] { "Basalt", "Cinder", "Dune" }, Plugin.All.Where(c => c.Moon != null).Select(c => c.Moon));
        Assert.Equal("f_spd1,f_spd1,b_calm", Plugin.IdString);
        Assert.Equal(3, Plugin.Rerolls);
        Assert.True(Plugin.SkipNextCurse);
        var routes = PatchedContent.ExtendedLevels.ToDictionary(e => e.NumberlessPlanetName);
        Assert.False(routes["Cinder"].IsRouteHidden || routes["Cinder"].IsRouteLocked);
        Assert.True(routes["Dune"].IsRouteHidden && routes["Dune"].IsRouteLocked);
        Assert.False(routes["Aurora"].IsRouteHidden);
        Assert.Equal(4.6f * 1.06f, w.Local.movementSpeed, 3);

        // Another save of as many cards, ending in the same card: its own totals, not the last save's.
        w.Dispose();
        // Same card count and same last card, but no speed card, so the speed is back to base.
        using var other = Game.Start(save: Game.Save("RalmeNo_Ids=f_stm1,f_stm1,b_calm"));
        Assert.Equal(4.6f, other.Local.movementSpeed, 3);
    }
}
