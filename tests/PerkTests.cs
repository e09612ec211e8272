/*
 * Checks, through the stubbed engine and scene, that owned cards change the game's numbers as
 * expected: player movement, stamina, health and damage, items, enemies, spawning, lights,
 * weather, scrap and the day clock. Each test builds a fresh world with Game.Start, disposed at
 * the end by using, and grants cards with Game.Own, either by id or as a Card with fields set. It
 * then either calls a game method directly or advances time with Engine.Run or Engine.Frame before
 * asserting. Engine.Step is 0.05 seconds, so a one-second run is twenty frames. Removing a card
 * from Plugin.Owned shows whether its effect is undone.
 */
using System.Linq;
using GameNetcodeStuff;
using RENLELIO.Gift;
using UnityEngine;
using Xunit;

namespace Mirage.Voice { public class Speaker : MonoBehaviour { } }

public class PerkTests
{
    /// <summary>
    /// Copies the item's prefab into the scene at the origin; the prefab itself is not live, so
    /// only the copy wakes, updates and is found.
    /// </summary>
    static GrabbableObject Spawn(Item item) =>
        Object.Instantiate(item.spawnPrefab, new Vector3(), Quaternion.identity, null).GetComponent<GrabbableObject>();

    [Fact]
    public void SpeedJumpAndClimbScaleFromTheFirstBaseWithAFloor()
    {
        using var w = Game.Start();
        Game.Own("f_spd5");
        Game.Own(new Card { Jump = -0.9f, Climb = 0.5f });
        Engine.Run(1f);
        // The expected values are the bases 4.6, 13 and 4 times their factors, giving 5.428, 3.9
        // and 6; the jump change of -0.9 ends at a factor of 0.3 rather than 0.1.
        Assert.Equal(4.6f * 1.18f, w.Local.movementSpeed, 3);
        Assert.Equal(13f * 0.3f, w.Local.jumpForce, 3);
        Assert.Equal(4f * 1.5f, w.Local.climbSpeed, 3);
    }

    [Fact]
    public void StaminaRegeneratesOnlyWhileNotSprinting()
    {
        using var w = Game.Start();
        Game.Own("f_stm5");
        w.Local.sprintMeter = 0.5f;
        Engine.Run(1f);
        // Twenty idle frames add 1.5/11 to the meter, so 0.5 becomes about 0.636.
        Assert.Equal(0.5f + 1.5f / 11f, w.Local.sprintMeter, 2);
        w.Local.isSprinting = true;
        Engine.Run(1f);
        // The sprinting second takes 1/11 back with no regeneration on top, leaving 0.5 + 0.5/11,
        // about 0.545.
        Assert.Equal(0.5f + 0.5f / 11f, w.Local.sprintMeter, 2);
    }

    [Fact]
    public void CalmRegenerationHealsAfterEightQuietSecondsAndTellsTheCrew()
    {
        using var w = Game.Start();
        w.Join(1, "Bob");
        Game.Own("b_calm");
        var e = w.SpawnEnemy<EnemyAI>("Centipede", new Vector3(10, 0, 0));
        w.Local.health = 50;
        // The centipede ten units away keeps the player from counting as quiet, so ten seconds
        // heal nothing.
        Engine.Run(10f);
        Assert.Equal(50, w.Local.health);
        e.transform.position = new Vector3(40, 0, 0);
        // With the enemy moved to 40 units, 7.5 seconds is still short of eight quiet seconds;
        // three more reach 10.5 seconds, and the range 51 to 53 leaves room for more than one
        // point of healing by then.
        Engine.Run(7.5f);
        Assert.Equal(50, w.Local.health);
        Engine.Run(3f);
        Assert.InRange(w.Local.health, 51, 53);
        Assert.Equal(w.Local.health, w.Hud.shownHealth);
        // The new health must reach the HUD, and a message named Hp must go to client 1, the crew
        // member who joined.
        Assert.True(w.SentTo("Hp", 1));
    }

    [Fact]
    public void DamageMultipliersStackAndEveryHitDealsAtLeastOne()
    {
        using var w = Game.Start();
        Game.Own("f_arm5"); Game.Own("f_fal5");
        Game.Own(new Card { EnemyDamage = 0.5f });
        // The three damage cards stack: this 50-point hit costs 10, the 20-point fall costs 6, and
        // a 1-point fall, scaled below one, still costs 1 (34 to 33).
        w.Local.DamagePlayer(50);
        Assert.Equal(40, w.Local.health);
        w.Local.DamagePlayer(20, causeOfDeath: CauseOfDeath.Gravity);
        Assert.Equal(40 - 6, w.Local.health);
        w.Local.DamagePlayer(1, causeOfDeath: CauseOfDeath.Gravity);
        Assert.Equal(33, w.Local.health);
    }

    [Fact]
    public void SecondWindLeavesOneHealthOnceATrip()
    {
        using var w = Game.Start();
        Game.Own("b_breath");
        w.Local.health = 40;
        // The first lethal hit leaves 1 health; a second one in the same trip kills, and
        // SetShipReadyToLand starts a new trip that arms it again.
        w.Local.DamagePlayer(200);
        Assert.Equal(1, w.Local.health);
        w.Local.health = 40;
        w.Local.DamagePlayer(200);
        Assert.True(w.Local.isPlayerDead);
        w.Round.SetShipReadyToLand();
        w.Local.isPlayerDead = false; w.Local.health = 40;
        w.Local.DamagePlayer(200);
        Assert.Equal(1, w.Local.health);
    }

    [Fact]
    public void BatteryDrainScalesOnlyWhatTheItemDrained()
    {
        using var w = Game.Start();
        Game.Own("f_bat5");
        var lamp = Spawn(w.Terminal.buyableItemsList[1]);
        Engine.Run(1f);
        // An idle flashlight keeps a full charge; in use for one second it loses 0.01 times 0.65,
        // so it ends at 0.9935.
        Assert.Equal(1f, lamp.insertedBattery.charge);
        lamp.isBeingUsed = true;
        Engine.Run(1f);
        Assert.Equal(1f - 0.01f * 0.65f, lamp.insertedBattery.charge, 4);
    }

    [Fact]
    public void AThrownItemHitsEachEnemyNearItsLandingOnce()
    {
        using var w = Game.Start();
        // b_lizard is owned so that puffers take damage at all, as the lizard test below shows.
        Game.Own("b_throw"); Game.Own("b_lizard");
        var near = w.SpawnEnemy<PufferAI>("Puffer", new Vector3(1, 0, 0));
        // The near puffer gets a second collider, so hitting each enemy only once is tested
        // against two overlapping colliders; the far one at five units must not be hit.
        near.gameObject.AddComponent<Collider>();
        var far = w.SpawnEnemy<PufferAI>("Puffer", new Vector3(5, 0, 0));
        w.Local.currentlyHeldObjectServer = Spawn(w.Terminal.buyableItemsList[0]);
        w.Local.DiscardHeldObject();
        Assert.Equal((2, 3), (near.enemyHP, far.enemyHP));
        var dropped = Spawn(w.Terminal.buyableItemsList[0]);
        // An item that lands without being thrown hits nothing, so the near puffer stays at 2.
        dropped.OnHitGround();
        Assert.Equal(2, near.enemyHP);
    }

    [Fact]
    public void WeaponForceIsAddedOnceToEachWeaponsFirstBase()
    {
        using var w = Game.Start();
        var shovel = (Shovel)Spawn(w.Terminal.buyableItemsList[3]);
        var knife = (KnifeItem)Spawn(w.Round.allItemsList.itemsList.First(i => i.itemName == "Kitchen knife"));
        Game.Own("f_shv5"); Game.Own("f_knf3");
        // Two swings still give a shovel force of 4, so the card's bonus is not added again on
        // each swing.
        shovel.HitShovel(); shovel.HitShovel(); knife.HitKnife();
        Assert.Equal((4, 3), (shovel.shovelHitForce, knife.knifeHitForce));
        Game.Own(new Card { ShovelForce = -10 });
        shovel.HitShovel();
        // The -10 card brings the force down to 1, not below it.
        Assert.Equal(1, shovel.shovelHitForce);
    }

    [Fact]
    public void TheLizardCardMakesTheSporeLizardKillable()
    {
        using var w = Game.Start();
        var a = w.SpawnEnemy<PufferAI>("Puffer", new Vector3(50, 0, 0));
        var b = w.SpawnEnemy<PufferAI>("Puffer", new Vector3(60, 0, 0));
        // Without the lizard card a 3-point hit leaves the puffer at 3; with it, three 1-point
        // hits kill one puffer and a single 3-point hit kills the other.
        a.HitEnemyOnLocalClient(3);
        Assert.Equal(3, a.enemyHP);
        Game.Own("b_lizard");
        a.HitEnemyOnLocalClient(1); a.HitEnemyOnLocalClient(1);
        Assert.False(a.isEnemyDead);
        a.HitEnemyOnLocalClient(1);
        b.HitEnemyOnLocalClient(3);
        Assert.True(a.isEnemyDead && b.isEnemyDead);
    }

    [Fact]
    public void EnemyHpSpeedAndSightFollowTheCardsWithoutCompounding()
    {
        using var w = Game.Start();
        var card = Game.Own(new Card { EnemyHp = 2, EnemySpeed = 0.5f, EnemySight = 0.5f, Mimic = true });
        var e = w.SpawnEnemy<EnemyAI>("Centipede", new Vector3(14, 0, 0));
        var voice = e.gameObject.AddComponent<Mirage.Voice.Speaker>();
        voice.enabled = false;
        Engine.Run(1f);
        Assert.Equal(5, e.enemyHP);
        Assert.True(voice.enabled);
        // Speed 5 with EnemySpeed 0.5 becomes 7.5.
        Assert.Equal(7.5f, e.agent.speed, 3);
        // The enemy is 14 units from the player, so a range-10 check succeeds only because sight
        // 0.5 stretches the range to 15.
        Assert.NotNull(e.CheckLineOfSightForPlayer(45f, 10));
        Assert.NotNull(e.CheckLineOfSightForClosestPlayer(45f, 10));
        Plugin.Owned.Remove(card);
        Engine.Run(0.5f);
        // After the card is removed the speed is back at 5, not divided again, and the
        // line-of-sight check fails once more.
        Assert.Equal(5f, e.agent.speed, 3);
        Assert.Null(e.CheckLineOfSightForPlayer(45f, 10));
        var plain = w.SpawnEnemy<EnemyAI>("Centipede", new Vector3(14, 0, 0));
        var quiet = plain.gameObject.AddComponent<Mirage.Voice.Speaker>();
        // Behaviour.enabled starts true, so this frame itself must turn the new Speaker off now
        // that no Mimic card is owned.
        Engine.Frame();
        Assert.False(quiet.enabled);
    }

    [Fact]
    public void PowerLimitsDropToOneAndSpawnWeightsFollowTheCards()
    {
        using var w = Game.Start();
        Game.Own("f_icp5"); Game.Own("f_ocp1");
        Game.Own("e_more_Centipede"); Game.Own("e_more_Centipede"); Game.Own("e_less_Centipede");
        var cinder = w.Round.levels[2];
        w.Rounds.currentLevel = cinder;
        w.Rounds.RefreshEnemiesList();
        // With these cards the inside power limit drops to 1, and the outside one reads 2.
        Assert.Equal((1f, 2f), (w.Rounds.currentMaxInsidePower, w.Rounds.currentMaxOutsidePower));
        // Cinder's centipede weight goes from 25 to 40 after two more cards and one less, while
        // the Gremlin's 15 reads 0 until its own e_new card brings it back.
        Assert.Equal(new[] { 40, 0 }, cinder.Enemies.Select(e => e.rarity));
        Game.Own("e_new_Gremlin");
        w.Rounds.RefreshEnemiesList();
        Assert.Equal(new[] { 40, 15 }, cinder.Enemies.Select(e => e.rarity));
    }

    [Fact]
    public void TheLightsGoOutThreeSecondsAfterTheLevelIsReady()
    {
        using var w = Game.Start();
        Game.Own(new Card { LightsOut = true });
        w.Rounds.FinishGeneratingNewLevelClientRpc();
        // Two and a half seconds after the level is ready the lights are still on; by 3.5 seconds
        // the lights and the breaker are off, and the power stays off for good.
        Engine.Run(2.5f);
        Assert.True(w.Rounds.lightsOn);
        Engine.Run(1f);
        Assert.False(w.Rounds.lightsOn || w.Breaker.isPowerOn);
        Assert.True(w.Rounds.powerOffPermanently);
    }

    [Fact]
    public void WeatherCardsRollForEachLevelButTheCompany()
    {
        using var w = Game.Start();
        w.Round.levels[0].currentWeather = LevelWeatherType.Rainy;
        var storm = Game.Own(new Card { Weather = "Stormy", WeatherChance = 1f });
        // Level 0, the company building, keeps its Rainy weather while the two moons roll Stormy
        // at chance 1; once a clear chance of 1 is also owned, both moons end with no weather.
        w.Round.SetPlanetsWeather();
        Assert.Equal(new[] { LevelWeatherType.Rainy, LevelWeatherType.Stormy, LevelWeatherType.Stormy }, w.Round.levels.Select(l => l.currentWeather));
        Game.Own(new Card { ClearChance = 1f });
        w.Round.SetPlanetsWeather();
        Assert.Equal(new[] { LevelWeatherType.Rainy, LevelWeatherType.None, LevelWeatherType.None }, w.Round.levels.Select(l => l.currentWeather));
    }

    [Fact]
    public void ScrapMultipliersAreRaisedForThatCallOnly()
    {
        using var w = Game.Start();
        Game.Own("f_amt5"); Game.Own("f_val5");
        w.Rounds.SpawnScrapInLevel();
        // With both scrap cards this call yields 15 pieces worth 708 in total, and afterwards the
        // multipliers are back at 0.4 and 1.
        Assert.Equal((15, 708), (w.Rounds.scrapCount, w.Rounds.scrapValue));
        Assert.Equal((0.4f, 1f), (w.Rounds.scrapValueMultiplier, w.Rounds.scrapAmountMultiplier));
    }

    [Fact]
    public void DaySpeedBuyingRateAndTheMapCameraFollowTheCards()
    {
        using var w = Game.Start();
        Game.Own("f_tim5"); Game.Own("f_sel5");
        Engine.Frame();
        // f_tim5 sets the day speed to 0.82, and f_sel5 raises the buying rate of 0.4 by 12
        // percent to 0.448; a later -5 time card stops the speed at 0.2.
        Assert.Equal(0.82f, w.Time.globalTimeSpeedMultiplier, 3);
        w.Time.SetBuyingRateForDay();
        Assert.Equal(0.4f * 1.12f, w.Round.companyBuyingRate, 3);
        Game.Own(new Card { TimeSpeed = -5f });
        var map = Game.Own(new Card { MapOff = true });
        Engine.Frame();
        Assert.Equal(0.2f, w.Time.globalTimeSpeedMultiplier, 3);
        // The map camera is off while the MapOff card is owned, and it is back on one frame after
        // the card is removed.
        Assert.False(w.Round.mapScreen.cam.enabled);
        Plugin.Owned.Remove(map);
        Engine.Frame();
        Assert.True(w.Round.mapScreen.cam.enabled);
    }
}
