/*
 * Checks landing votes: the host waits for the crew's picks on a boon page and then a curse page.
 * It settles by majority, or by its own pick on a tie, then applies and saves the winners and
 * lands. Other tests cover the skips, the timer, late joiners and leavers, a client's handling of
 * host messages, health mirroring, granted cards, and the overlay.
 */
using System;
using System.IO;
using System.Linq;
using RENLELIO.Gift;
using UnityEngine;
using Xunit;

public class VoteTests
{
    [Fact]
    public void ALandingWaitsForTheVotesWhereTheMajorityWinsAndATieGoesToTheHost()
    {
        using var w = Game.Start();
        // Its credit loss of 25 is taken off at landing.
        Game.Own(new Card { CreditLoss = 25 });
        w.Join(1, "Bob"); w.Join(2, "Eve");
        w.Round.StartGame();
        Assert.Equal(Phase.Boon, Vote.Page);
        Assert.Equal(3, Vote.Offer.Count);
        Assert.False(w.Landed());
        var boon = Vote.Offer[1];
        // The host and player 1 back different cards, so the page waits for player 2.
        w.Pick(0, 0); w.Pick(1, 1);
        Assert.Equal(new[] { "Bob" }, Vote.Voters[1]);
        w.Pick(2, 1);
        Assert.Contains(boon, Plugin.Owned);
        Assert.Equal(Phase.Curse, Vote.Page);
        var curse = Vote.Offer[2];
        // Three picks on three cards is a tie, so the host's pick, card 2, wins.
        w.Pick(1, 0); w.Pick(2, 1); w.Pick(0, 2);
        Assert.Contains(curse, Plugin.Owned);
        Assert.Null(Vote.Offer);
        Assert.True(w.Landed());
        Assert.Equal(Terminal.StartCredits + boon.Credits - 25, w.Terminal.groupCredits);
        Assert.Contains(boon.Id + "," + curse.Id, Game.SaveText);
    }

    [Fact]
    public void TheCursePageIsSkippedOnceAfterAPlague()
    {
        using var w = Game.Start();
        Plugin.SkipNextCurse = true;
        w.Round.StartGame();
        w.Pick(0, 0);
        Assert.Null(Vote.Offer);
        Assert.True(w.Landed());
        // The flag holds for one landing only, so the next landing shows the curse page again.
        Assert.False(Plugin.SkipNextCurse);
        w.Round.StartGame();
        w.Pick(0, 0);
        Assert.Equal(Phase.Curse, Vote.Page);
    }

    [Fact]
    public void LandingsAtTheCompanySkipTheVotes()
    {
        using var w = Game.Start();
        w.Round.currentLevel = w.Round.levels[0];
        w.Round.StartGame();
        Assert.Null(Vote.Offer);
        Assert.True(w.Landed());
    }

    [Fact]
    public void TheTimerFinishesWithThePicksSoFarButWaitsForARerollPoll()
    {
        using var w = Game.Start();
        w.Join(1, "Bob");
        w.Round.StartGame();
        w.Pick(0, 1, false);
        var picked = Vote.Offer[1];
        Engine.Frame();
        Assert.Contains(GUI.LastPass, i => i.text.StartsWith("남은 시간 "));
        RerollVote.HostPropose();
        // 61 seconds outlasts the timer, but an open reroll poll holds it, so nothing is applied
        // yet.
        Engine.Run(61);
        Assert.True(RerollVote.Open);
        Assert.Empty(Plugin.Owned);
        // One yes and one no is a tie, which passes: the reroll is spent and the page redrawn.
        w.Send("RrBallot", 1, false);
        Assert.Equal(0, Plugin.Rerolls);
        w.Pick(0, 1, false);
        picked = Vote.Offer[1];
        Engine.Run(61);
        // With no poll open, the timer applies the host's unfinished pick and moves on to the
        // curse page.
        Assert.Equal(new[] { picked }, Plugin.Owned);
        Assert.Equal(Phase.Curse, Vote.Page);
    }

    [Fact]
    public void ALateJoinerGetsTheStateAndALeaversPickIsDropped()
    {
        using var w = Game.Start();
        w.Round.StartGame();
        var offer = Vote.Offer;
        w.Join(1, "Bob");
        Assert.True(w.SentTo("State", 1));
        w.Pick(1, 2);
        // The late joiner counts towards the total at once, and leaving takes away both its pick
        // and its place.
        Assert.Equal((1, 2), (Vote.Done, Vote.Total));
        w.Leave(1);
        Assert.Equal((0, 1), (Vote.Done, Vote.Total));
        w.Pick(0, 0);
        Assert.Equal(new[] { offer[0] }, Plugin.Owned);
    }

    [Fact]
    public void AClientShowsAndAppliesWhatTheHostSends()
    {
        using var w = Game.Start(1);
        // Carries card ids split by ';', the page, a plague id (empty here) and the reroll count.
        w.Send("Offer", 0, "b_calm;b_throw", (int)Phase.Boon, "", 4);
        Assert.Equal(new[] { "b_calm", "b_throw" }, Vote.Offer.Select(c => c.Id));
        Assert.Equal(4, Plugin.Rerolls);
        w.Send("Status", 0, 1, 2, "1:Host");
        Assert.Equal((1, 2, "Host"), (Vote.Done, Vote.Total, Vote.Voters[1].Single()));
        Net.SendVote(0, true);
        Assert.True(w.SentTo("Vote", 0));
        // The result adds the card, and its flag says whether voting is over, so false keeps the
        // offer open.
        w.Send("Result", 0, "b_throw", false);
        Assert.Equal("b_throw", Plugin.IdString);
        Assert.NotNull(Vote.Offer);
        w.Send("Result", 0, "", true);
        Assert.Null(Vote.Offer);
        w.Send("Offer", 0, "x_bail;x_fire", (int)Phase.Bailout, "e_new_Gremlin", 4);
        Assert.Equal("e_new_Gremlin", Vote.BailPlague.Id);
        // Carries owned ids, unlocked moons and the skip flag, and closes any open offer.
        w.Send("State", 0, "f_spd1,f_spd1", "Dune", true);
        Assert.Null(Vote.Offer);
        Assert.Equal("f_spd1,f_spd1", Plugin.IdString);
        Assert.Equal(new[] { "Dune" }, Plugin.UnlockedMoons);
        Assert.True(Plugin.SkipNextCurse);
    }

    [Fact]
    public void HealthIsMirroredOnlyFromThePlayersOwnClient()
    {
        using var w = Game.Start();
        w.Join(1, "Bob"); w.Join(2, "Eve");
        // Player 2 reports health for player 1, which is ignored.
        w.Send("Hp", 2, 1, 10);
        Assert.Equal(100, w.Round.allPlayerScripts[1].health);
        w.Send("Hp", 1, 1, 55);
        Assert.Equal(55, w.Round.allPlayerScripts[1].health);
        Assert.True(w.SentTo("Hp", 2));
    }

    [Fact]
    public void AnAppliedCardGrantsOnTheHostAndIsSaved()
    {
        using var w = Game.Start();
        foreach (var id in new[] { "f_csh1", "b_gshovel", "f_sup2", "f_quo3" }) Plugin.ApplyCard(Plugin.ById(id), true);
        // Together the four cards give 40 credits, one spawned shovel in the ship room, two
        // dropship items and a quota of 122.
        Assert.Equal(Terminal.StartCredits + 40, w.Terminal.groupCredits);
        Assert.Single(Engine.FindAll<Shovel>(), s => s.isInShipRoom && s.GetComponent<Unity.Netcode.NetworkObject>().IsSpawned);
        Assert.Equal(2, w.Terminal.numberOfItemsInDropship);
        Assert.Equal(122, w.Time.profitQuota);
        Assert.Contains("RalmeNo_Ids=f_csh1,b_gshovel,f_sup2,f_quo3", Game.SaveText);
    }

    [Fact]
    public void TheOverlayListsStacksLocksLookAndTakesClicksWithSounds()
    {
        using var w = Game.Start();
        Game.Own("f_spd1"); Game.Own("f_spd1");
        Engine.Frame();
        Assert.Contains("가벼운 발 Ⅰ x2", GUI.LastPass.Select(i => i.text));
        Plugin.SkipNextCurse = true;
        // Look input is held while the overlay is open, so the angle must stay 0 until it closes.
        w.Local.lookInput = 1f;
        var console = Console.Out; var sounds = new StringWriter(); Console.SetOut(sounds);
        w.Round.StartGame();
        Engine.Run(0.2f);
        Assert.Equal(0f, w.Local.lookAngle);
        Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None && w.Local.inTerminalMenu);
        var card = Vote.Offer[2];
        // Button 2 is the third card, matching Offer[2]; with the curse page skipped, the vote
        // ends after button 3.
        Game.Click(2);
        Game.Click(3);
        Engine.Frame();
        Console.SetOut(console);
        Assert.Equal(3, Plugin.Owned.Count);
        Assert.Same(card, Plugin.Owned[2]);
        // Sounds are checked through the console line each clip prints.
        foreach (var clip in new[] { Sfx.Open, Sfx.Click, Sfx.Confirm, Sfx.Close }) Assert.Contains("[sound] " + clip.name, sounds.ToString());
        Assert.True(Cursor.lockState == CursorLockMode.Locked && !w.Local.inTerminalMenu);
        Assert.True(w.Local.lookAngle > 0f);
    }
}
