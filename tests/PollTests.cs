/*
 * Exercises the crew polls through the host's and clients' message handlers. The reroll poll is
 * checked for when it passes, fails or cannot open. The moon vote a new quota brings is checked,
 * along with how its winner survives a restart. The bailout page a firing brings is checked, with
 * its once-a-save rule and the wipe when the firing is accepted. Each test starts a world with
 * Game.Start, which reseeds Unity's random generator so drawn offers repeat, and plays crew
 * members through Send and Pick.
 */
using System.Linq;
using LethalLevelLoader;
using RENLELIO.Gift;
using UnityEngine;
using Xunit;

public class PollTests
{
    [Fact]
    public void ARerollPassedByATieSpendsARerollAndRedrawsThePage()
    {
        using var w = Game.Start();
        w.Join(1, "Bob");
        w.Join(2, "Cat");
        w.Round.StartGame();
        // Kept by reference, so a redraw shows up as a different list even if it drew the same
        // cards.
        var first = Vote.Offer;
        RerollVote.HostPropose();
        Assert.True(RerollVote.Open);
        // The host's proposal counts as its own yes, and the total counts the host and both joined
        // players.
        Assert.Equal((1, 0, 3), (RerollVote.Yes, RerollVote.No, RerollVote.Total));
        w.Send("RrBallot", 1, false);
        Assert.True(RerollVote.Open);
        // Cat leaves without answering: one against one of those left is a tie.
        w.Leave(2);
        // Rerolls drops from the single reroll a fresh save holds to 0, and the new count is
        // written to the save at once.
        Assert.False(RerollVote.Open);
        Assert.Equal(0, Plugin.Rerolls);
        Assert.Contains("RalmeNo_Rerolls=0", Game.SaveText);
        Assert.Equal(Phase.Boon, Vote.Page);
        Assert.NotSame(first, Vote.Offer);
    }

    [Fact]
    public void ARerollRejectedByMostKeepsThePageAndShowsATip()
    {
        using var w = Game.Start();
        w.Join(1, "Bob"); w.Join(2, "Eve");
        w.Round.StartGame();
        var first = Vote.Offer;
        RerollVote.HostPropose();
        w.Send("RrBallot", 1, false);
        Assert.True(RerollVote.Open);
        w.Send("RrBallot", 2, false);
        // The second no makes two of three against, a majority, so the poll closes without
        // waiting.
        Assert.False(RerollVote.Open);
        // A rejected poll keeps the very same offer list and spends no reroll.
        Assert.Same(first, Vote.Offer);
        Assert.Equal(1, Plugin.Rerolls);
        Assert.Equal("리롤 부결", w.Hud.lastTip);
    }

    [Fact]
    public void NoRerollIsProposedWithoutRerollsOrOnABailoutPage()
    {
        using var w = Game.Start();
        Plugin.Rerolls = 0;
        w.Round.StartGame();
        RerollVote.HostPropose();
        Assert.False(RerollVote.Open);
        // Closes the boon page before a reroll is given back, so the refusal below comes from the
        // bailout page and not from the count.
        Vote.Close();
        Plugin.Rerolls = 1;
        w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false);
        Assert.Equal(Phase.Bailout, Vote.Page);
        RerollVote.HostPropose();
        Assert.False(RerollVote.Open);
    }

    [Fact]
    public void AClientResetsItsBallotOnlyForANewProposal()
    {
        using var w = Game.Start(1);
        RerollVote.MyVoted = true;
        w.Send("RrOpen", 0, true, 1, 0, 2, "찬성 Host");
        Assert.False(RerollVote.MyVoted);
        Assert.Equal("찬성 Host", RerollVote.Names);
        RerollVote.MyVoted = true;
        // The same message again counts as the same poll, so the ballot already cast stays marked.
        w.Send("RrOpen", 0, true, 1, 0, 2, "찬성 Host");
        Assert.True(RerollVote.MyVoted);
    }

    [Fact]
    public void ANewQuotaOpensAMoonVoteWhoseWinnerIsUnlockedSavedAndReloaded()
    {
        // One save path for both worlds, so the second start reads what the first one wrote.
        var save = Game.NewSave();
        string moon;
        using (var w = Game.Start(save: save))
        {
            w.Time.SetNewProfitQuota();
            Assert.Equal(Phase.Moon, Vote.Page);
            Assert.Equal(3, Vote.Offer.Count);
            Assert.All(Vote.Offer, c => Assert.NotNull(c.Moon));
            moon = Vote.Offer[1].Moon;
            w.Pick(0, 1);
            Assert.Null(Vote.Offer);
            Assert.Equal(new[] { moon }, Plugin.UnlockedMoons);
            Assert.Contains("RalmeNo_Moons=" + moon, Game.SaveText);
        }
        using (var w = Game.Start(save: save))
        {
            var route = PatchedContent.ExtendedLevels.Single(e => e.NumberlessPlanetName == moon);
            Assert.False(route.IsRouteHidden || route.IsRouteLocked);
            // Hidden by hand, so the terminal's Start has to open it again from the unlocked list.
            route.IsRouteHidden = true;
            Engine.Call(w.Terminal, "Start");
            Assert.False(route.IsRouteHidden);
            w.Time.SetNewProfitQuota();
            // One moon is already unlocked, so the moon page now offers two instead of three.
            Assert.Equal(2, Vote.Offer.Count);
            Vote.Close();
            w.Round.StartGame();
            // With the landing's boon page open, a new quota leaves it in place instead of opening
            // a moon page.
            w.Time.SetNewProfitQuota();
            Assert.Equal(Phase.Boon, Vote.Page);
        }
    }

    [Fact]
    public void ABailoutTakesThePlagueResetsTheDeadlineAndComesOnceASave()
    {
        using var w = Game.Start();
        // Deadline reached with 90 of a 200 quota, so the crew would be fired.
        w.Time.daysUntilDeadline = 0; w.Time.quotaFulfilled = 90; w.Time.profitQuota = 200;
        w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false);
        Assert.Equal(Phase.Bailout, Vote.Page);
        Assert.Equal(new[] { "x_bail", "x_fire" }, Vote.Offer.Select(c => c.Id));
        var plague = Vote.BailPlague;
        Assert.True(plague.Plague);
        Assert.Equal(200, w.Time.profitQuota);
        // Choice 0 is x_bail: the run goes on, owning only the plague it risked.
        w.Pick(0, 0);
        Assert.Null(Vote.Offer);
        Assert.Equal(new[] { plague }, Plugin.Owned);
        Assert.True(Plugin.SkipNextCurse && Plugin.BailoutUsed);
        // The bailout clears the fulfilled amount and gives three days at the same 200 quota.
        Assert.Equal((0, 3, 200), (w.Time.quotaFulfilled, w.Time.daysUntilDeadline, w.Time.profitQuota));
        Assert.StartsWith("구제 승인", w.Hud.lastTip);
        Assert.Contains("RalmeNo_Bailout=True", Game.SaveText);
        // A second firing in the same save brings no bailout page: the run is wiped and the quota
        // returns to its start value.
        w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false);
        Assert.Null(Vote.Offer);
        Assert.Empty(Plugin.Owned);
        Assert.Equal(TimeOfDay.StartQuota, w.Time.profitQuota);
    }

    [Fact]
    public void AcceptingTheFiringWipesTheRunAndItsSave()
    {
        var save = Game.Save("RalmeNo_Ids=f_spd1,b_calm", "RalmeNo_Moons=Dune", "RalmeNo_Rerolls=4");
        using (var w = Game.Start(save: save))
        {
            w.Terminal.groupCredits = 500;
            w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false);
            Assert.Equal(500, w.Terminal.groupCredits);
            w.Pick(0, 1);
            Assert.Empty(Plugin.Owned);
            Assert.Equal(Terminal.StartCredits, w.Terminal.groupCredits);
        }
        // A second start on the same file finds nothing of the old run, so the save itself was
        // wiped.
        using (Game.Start(save: save))
        {
            Assert.Empty(Plugin.Owned);
            Assert.Empty(Plugin.UnlockedMoons);
            Assert.Equal(Plugin.StartRerolls, Plugin.Rerolls);
        }
    }

    [Fact]
    public void NoBailoutWithoutAPlagueToRisk()
    {
        using var w = Game.Start();
        foreach (var c in Plugin.All.Where(c => c.Plague).ToList())
            for (int i = 0; i < (c.Stack ? c.MaxStack : 1); i++) Plugin.Owned.Add(c);
        w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false);
        Assert.Null(Vote.Offer);
        Assert.Empty(Plugin.Owned);
    }
}
