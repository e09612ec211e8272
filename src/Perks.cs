/*
 * Applies owned perk cards to the game through Harmony patches on rounds, players, items, enemies,
 * level generation, weather, time and melee weapons. Each patch reads summed card fields through
 * Plugin.Sum or Plugin.Has when it runs, so a gained or lost card takes effect the next time that
 * hook fires. Values the game keeps between frames are protected in one of two ways: by storing a
 * base value, or by undoing the previous multiplier. Values used for a single call are changed in
 * a prefix and restored in a postfix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    // ------------------------------------------------------------------
    // 라운드 시작·귀환에 게임 값을 다시 쓴다
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(StartOfRound))]
    static class RoundPatches
    {
        [HarmonyPatch("Start"), HarmonyPostfix]
        static void Start()
        {
            // The order matters. Owned cards and unlocks are cleared, every card pool is rebuilt
            // and network handlers are registered. Only then does Plugin.Load restore saved state,
            // so that Moons.Apply can read the loaded unlocks.
            Plugin.Owned.Clear();
            Plugin.UnlockedMoons.Clear();
            Vote.Close();
            Moons.BuildCards();
            Enemies.BuildCards();
            Shop.BuildCards();
            Net.Register();
            Plugin.Load();
            Moons.Apply();
        }

        // 귀환했을 때 1회 생존 재능을 되살린다
        [HarmonyPatch("SetShipReadyToLand"), HarmonyPostfix]
        static void Returned()
        {
            // Clearing the flag here lets SecondWind trigger once again on the next trip.
            Plugin.SecondWindUsed = false;
        }

        [HarmonyPatch("ResetShip"), HarmonyPostfix]
        static void Fired()
        {
            // Only the host wipes the run when the ship is reset.
            if (Plugin.IsHost) Plugin.ResetRun();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
    static class RoundEndPatch
    {
        static void Prefix()
        {
            // Clears owned cards and closes any open vote when the round object is destroyed.
            Plugin.Owned.Clear();
            Vote.Close();
        }
    }

    // 회사 판매 배율 — 게임이 BuyingRate를 매일 재설정하므로 그 뒤에 덧씌운다
    [HarmonyPatch(typeof(TimeOfDay), "SetBuyingRateForDay")]
    static class SellPatch
    {
        static void Postfix()
        {
            var s = StartOfRound.Instance;
            if (s == null) return;
            // The game's rate is multiplied after the game sets it, so a Sell sum of 0.2 turns a
            // rate of 0.8 into 0.96.
            s.companyBuyingRate *= 1f + Plugin.Sum(c => c.Sell);
        }
    }

    // ------------------------------------------------------------------
    // 플레이어
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerControllerB))]
    static class PlayerPatches
    {
        /// <summary>
        /// Base values are captured once, from the first controlled player this client updates, and
        /// every frame scales from them, so multipliers never compound. A value of -1 means not yet
        /// captured.
        /// </summary>
        static float baseSpeed = -1f, baseJump = -1f, baseClimb = -1f;

        [HarmonyPatch("Update"), HarmonyPostfix]
        static void Update(PlayerControllerB __instance)
        {
            // Changes only the local, living, controlled player.
            if (!__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead) return;

            if (baseSpeed < 0f) baseSpeed = __instance.movementSpeed;
            __instance.movementSpeed = baseSpeed * (1f + Plugin.Sum(c => c.Speed));
            if (baseJump < 0f) baseJump = __instance.jumpForce;
            // Jump and climb never drop below 30% of their base. Speed has no such floor.
            __instance.jumpForce = baseJump * Mathf.Max(0.3f, 1f + Plugin.Sum(c => c.Jump));
            if (baseClimb < 0f) baseClimb = __instance.climbSpeed;
            __instance.climbSpeed = baseClimb * Mathf.Max(0.3f, 1f + Plugin.Sum(c => c.Climb));

            float stam = Plugin.Sum(c => c.StaminaRegen);
            // While not sprinting, stam is added per second, scaled by sprintTime. For example,
            // stam 0.5 with sprintTime 10 adds 0.05 of the meter each second, kept within 0 to 1.
            // A negative sum drains the meter.
            if (stam != 0f && !__instance.isSprinting)
                __instance.sprintMeter = Mathf.Clamp01(__instance.sprintMeter + stam * Time.deltaTime / __instance.sprintTime);

            if (Plugin.Has(c => c.CalmRegen)) CalmRegen(__instance);
        }

        // 근처에 보이는 적이 없는 채로 8초가 지나면 1초당 체력 1 회복
        static float calmSince, nextScan, regenAcc;

        static void CalmRegen(PlayerControllerB p)
        {
            // Scans at most every 0.5 s. Any living enemy within 25 m, with an unblocked line from
            // the camera to a point 1 m above the enemy's origin, restarts the calm timer.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                Vector3 eye = p.gameplayCamera.transform.position;
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                    if (e != null && !e.isEnemyDead && Vector3.Distance(eye, e.transform.position) < 25f
                        && !Physics.Linecast(eye, e.transform.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                    { calmSince = Time.time; break; }
            }
            // A recent sighting or full health resets the accumulator, so healing always waits a
            // full second after calm returns.
            if (Time.time - calmSince < 8f || p.health >= 100) { regenAcc = 0f; return; }
            regenAcc += Time.deltaTime;
            if (regenAcc >= 1f)
            {
                // Subtracting instead of zeroing keeps the leftover fraction, so long frames do
                // not lose healing time.
                regenAcc -= 1f;
                p.health = Mathf.Min(100, p.health + 1);
                HUDManager.Instance.UpdateHealthUI(p.health, false);
                Net.SendHp(p);
            }
        }

        [HarmonyPatch("DamagePlayer"), HarmonyPrefix]
        static void Damage(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath)
        {
            // Only the owning client scales this player's damage.
            if (!__instance.IsOwner) return;
            float f = 1f + Plugin.Sum(c => c.DamageTaken);
            if (causeOfDeath == CauseOfDeath.Gravity)   // 낙상은 적 대미지와 따로 조절한다
                f *= Mathf.Max(0f, 1f + Plugin.Sum(c => c.FallDamage));
            else
                f *= 1f + Plugin.Sum(c => c.EnemyDamage);
            // The factors multiply. DamageTaken 0.2 with EnemyDamage -0.5 turns 30 damage into 30
            // × 1.2 × 0.5 = 18. Fall damage can be scaled toward zero, but every hit still deals
            // at least 1.
            damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * f));

            // 버티기 재능 보유 시 치명타를 체력 1로 한 번 버틴다
            if (!Plugin.SecondWindUsed && Plugin.Has(c => c.SecondWind)
                && __instance.health - damageNumber <= 0 && __instance.health > 1)
            {
                // Triggers only when the hit would kill and health is above 1, and leaves exactly
                // 1 HP. For example, at 40 HP a 60-damage hit deals 39. The flag stays set until
                // the next landing.
                damageNumber = __instance.health - 1;
                Plugin.SecondWindUsed = true;
            }
        }
    }

    // ------------------------------------------------------------------
    // 물자
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(GrabbableObject))]
    static class ItemPatches
    {
        // 손에서 놓은 물자를 표시해 두고, 땅에 닿을 때 근처 적에게 타격을 준다
        public static readonly HashSet<GrabbableObject> Thrown = new HashSet<GrabbableObject>();

        [HarmonyPatch("Update"), HarmonyPrefix]
        static void Pre(GrabbableObject __instance, out float __state)
        {
            // __state carries the charge from before this frame's Update, or -1 when no battery is
            // inserted.
            __state = __instance.insertedBattery != null ? __instance.insertedBattery.charge : -1f;
        }

        [HarmonyPatch("Update"), HarmonyPostfix]
        static void Post(GrabbableObject __instance, float __state)
        {
            if (__state < 0f || __instance.insertedBattery == null || !__instance.IsOwner) return;
            // drop is what the vanilla Update drained this frame, and a further drop ×
            // BatteryDrain is taken off. With BatteryDrain 0.5, a drain of 0.01 becomes 0.015;
            // with -0.5 it becomes 0.005. Charging is never scaled.
            float drop = __state - __instance.insertedBattery.charge;
            if (drop > 0f)
                __instance.insertedBattery.charge =
                    Mathf.Clamp01(__instance.insertedBattery.charge - drop * Plugin.Sum(c => c.BatteryDrain));
        }

        [HarmonyPatch("OnHitGround"), HarmonyPostfix]
        static void Landed(GrabbableObject __instance)
        {
            // Remove both checks and clears the thrown mark, so each throw is handled on one
            // landing only.
            if (!Thrown.Remove(__instance) || !__instance.IsOwner || !Plugin.Has(c => c.ThrowHit)) return;
            var who = GameNetworkManager.Instance.localPlayerController;
            var seen = new HashSet<EnemyAI>();
            // Gathers colliders within 1.5 m of the landing point on the given layer mask,
            // triggers included.
            foreach (var c in Physics.OverlapSphere(__instance.transform.position, 1.5f, 524288,
                                                    QueryTriggerInteraction.Collide))
            {
                var e = c.GetComponent<EnemyAICollisionDetect>()?.mainScript;
                // One enemy can have several colliders, so the seen set limits each enemy to one
                // hit of force 1, pushed away from the item.
                if (e == null || e.isEnemyDead || !seen.Add(e)) continue;
                e.HitEnemyOnLocalClient(1, (e.transform.position - __instance.transform.position).normalized, who, true, -1);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject))]
    static class ThrowMark
    {
        static void Prefix(PlayerControllerB __instance)
        {
            // Marks the held item before it is dropped. ItemPatches.Landed uses the mark and
            // clears it on ground contact.
            if (__instance.IsOwner && __instance.currentlyHeldObjectServer != null)
                ItemPatches.Thrown.Add(__instance.currentlyHeldObjectServer);
        }
    }

    // 포자 도마뱀(PufferAI)을 죽일 수 있게 한다 — 체력을 3 이하로 묶고 맞은 만큼 깎는다
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy))]
    static class LizardPatch
    {
        static void Postfix(EnemyAI __instance, int force)
        {
            // Runs after the normal hit, on the enemy's owner only. HP is capped at 3 and then
            // reduced by force, so from full a force-1 hit needs three hits and a force-3 hit
            // needs one.
            if (!(__instance is PufferAI) || !Plugin.Has(c => c.LizardKillable)) return;
            if (!__instance.IsOwner || __instance.isEnemyDead) return;
            __instance.enemyType.canDie = true;
            if (__instance.enemyHP > 3) __instance.enemyHP = 3;
            __instance.enemyHP -= force;
            if (__instance.enemyHP <= 0) __instance.KillEnemyOnOwnerClient(true);
        }
    }

    // ------------------------------------------------------------------
    // 적
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyAI))]
    static class EnemyPatches
    {
        [HarmonyPatch("Start"), HarmonyPostfix]
        static void Start(EnemyAI __instance)
        {
            // The EnemyHp sum is truncated and added once, when the enemy starts.
            __instance.enemyHP += (int)Plugin.Sum(c => c.EnemyHp);
            bool mimic = Plugin.Has(c => c.Mimic);
            // Components whose namespace starts with Mirage are enabled only if a Mimic card is
            // owned at spawn time.
            foreach (var b in __instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string ns = b.GetType().Namespace;
                if (ns != null && ns.StartsWith("Mirage")) b.enabled = mimic;
            }
        }

        /// <summary>
        /// Stores, for each enemy, the multiplier applied in its last Update. The prefix divides it
        /// out before the game's Update and the postfix applies the current one, so changes to
        /// EnemySpeed never compound.
        /// </summary>
        static readonly Dictionary<EnemyAI, float> applied = new Dictionary<EnemyAI, float>();

        [HarmonyPatch("Update"), HarmonyPrefix]

        static void Pre(EnemyAI __instance)
        {
            if (__instance.agent == null) return;
            // A stored 0 is not divided out, which avoids dividing by zero.
            if (applied.TryGetValue(__instance, out float prev) && prev != 0f)
                __instance.agent.speed /= prev;   // 이전 배율을 되돌린다
        }

        [HarmonyPatch("Update"), HarmonyPostfix]
        static void Post(EnemyAI __instance)
        {
            if (__instance.agent == null) return;
            float f = 1f + Plugin.Sum(c => c.EnemySpeed);
            // Untouched enemies are skipped while the sum is zero. Once tracked, they keep being
            // updated so a return to 1 is recorded. With EnemySpeed 0.25, speed 4 runs as 5 and is
            // divided back to 4 next frame.
            if (f == 1f && !applied.ContainsKey(__instance)) return;
            __instance.agent.speed *= f;
            applied[__instance] = f;
        }

        [HarmonyPatch("OnDestroy"), HarmonyPostfix]
        static void Gone(EnemyAI __instance) => applied.Remove(__instance);

        [HarmonyPatch("CheckLineOfSightForPlayer"), HarmonyPrefix]
        static void Sight(ref int range) => range = Mathf.RoundToInt(range * (1f + Plugin.Sum(c => c.EnemySight)));
        [HarmonyPatch("CheckLineOfSightForClosestPlayer"), HarmonyPrefix]
        static void ClosestSight(ref int range) => range = Mathf.RoundToInt(range * (1f + Plugin.Sum(c => c.EnemySight)));
    }

    // ------------------------------------------------------------------
    // 월드
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
    static class SpawnPatch
    {
        static void Postfix(RoundManager __instance)
        {
            // Sums are truncated to int and added after the game sets max power, which never falls
            // below 1.
            int inside = (int)Plugin.Sum(c => c.InsidePower);
            if (inside != 0)
                __instance.currentMaxInsidePower = Mathf.Max(1f, __instance.currentMaxInsidePower + inside);
            int outside = (int)Plugin.Sum(c => c.OutsidePower);
            if (outside != 0)
                __instance.currentMaxOutsidePower = Mathf.Max(1f, __instance.currentMaxOutsidePower + outside);

            // Only the host changes spawn weights.
            if (Plugin.IsHost) Enemies.ApplyWeights(__instance.currentLevel);
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    static class LightsOutPatch
    {
        static void Postfix(RoundManager __instance)
        {
            if (Plugin.Has(c => c.LightsOut)) __instance.StartCoroutine(Off(__instance));
        }

        static IEnumerator Off(RoundManager rm)
        {
            // Three seconds after the level finishes, reflection marks the power off for good,
            // switches all lights off and sets the first breaker box found to off.
            yield return new WaitForSeconds(3f);
            Traverse.Create(rm).Field("powerOffPermanently").SetValue(true);
            // The ?. skips the call if the method is not found.
            AccessTools.Method(typeof(RoundManager), "TurnOnAllLights")?.Invoke(rm, new object[] { false });
            var box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            if (box != null) Traverse.Create(box).Field("isPowerOn").SetValue(false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "SetPlanetsWeather")]
    static class WeatherPatch
    {
        // 행성마다 맑음·날씨 확률을 굴린다
        static void Postfix(StartOfRound __instance)
        {
            float clear = Plugin.Sum(c => c.ClearChance);
            // Weather cards are grouped by weather name with their chances summed, then sorted by
            // name so the rolls happen in a fixed order.
            var map = Plugin.Owned.Where(c => c.Weather != null)
                          .GroupBy(c => c.Weather).Select(g => (g.Key, g.Sum(c => c.WeatherChance))).OrderBy(x => x.Key).ToList();
            if (clear <= 0f && map.Count == 0) return;
            var tod = TimeOfDay.Instance;
            // The seed comes from the quota counters and the owned card count, so the same inputs
            // give the same rolls.
            var rng = new System.Random((tod != null ? tod.profitQuota * 7 + tod.timesFulfilledQuota * 131 + tod.daysUntilDeadline * 17 : 0) + Plugin.Owned.Count);
            foreach (var level in __instance.levels)
            {
                // The company building keeps its weather.
                if (level == null || level.sceneName == "CompanyBuilding") continue;
                // Each level first rolls for clear. If that fails, each weather gets its own roll
                // in order and the first success wins. With clear 0.3 and one weather at 0.5, a
                // level is clear 30% of the time, gets that weather 35%, and otherwise keeps the
                // game's choice. Names that do not parse are skipped.
                if (rng.NextDouble() < clear)
                    level.currentWeather = (LevelWeatherType)(-1);   // -1 = 맑음
                else
                    foreach (var (w, chance) in map)
                        if (rng.NextDouble() < chance && Enum.TryParse(w, out LevelWeatherType t))
                        { level.currentWeather = t; break; }
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    static class ScrapPatch
    {
        static void Prefix(RoundManager __instance, out (float, float) __state)
        {
            // The multipliers are raised only for this call and restored in Postfix, so they never
            // stack across days. Each factor is at least 0.1.
            __state = (__instance.scrapValueMultiplier, __instance.scrapAmountMultiplier);
            __instance.scrapValueMultiplier *= Mathf.Max(0.1f, 1f + Plugin.Sum(c => c.ScrapValue));
            __instance.scrapAmountMultiplier *= Mathf.Max(0.1f, 1f + Plugin.Sum(c => c.ScrapAmount));
        }

        static void Postfix(RoundManager __instance, (float, float) __state)
        {
            __instance.scrapValueMultiplier = __state.Item1;
            __instance.scrapAmountMultiplier = __state.Item2;
        }
    }

    // 하루 시간 흐름 배율
    [HarmonyPatch(typeof(TimeOfDay), "Update")]
    static class TimePatch
    {
        static void Prefix(TimeOfDay __instance)
        {
            // Overwritten every frame with a floor of 0.2, so a TimeSpeed of 0.5 runs the day at
            // 1.5 times normal speed.
            __instance.globalTimeSpeedMultiplier = Mathf.Max(0.2f, 1f + Plugin.Sum(c => c.TimeSpeed));
        }
    }

    // 삽·칼 타격력
    [HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
    static class ShovelPatch
    {
        // 처음 본 타격력을 원본으로 보관해 매번 그 위에 더한다
        static readonly Dictionary<Shovel, int> baseForce = new Dictionary<Shovel, int>();
        static void Prefix(Shovel __instance)
        {
            // The first force seen for each shovel becomes its base, so ShovelForce is added once
            // rather than piling up. Force never falls below 1.
            if (!baseForce.TryGetValue(__instance, out int b)) baseForce[__instance] = b = __instance.shovelHitForce;
            __instance.shovelHitForce = Mathf.Max(1, b + (int)Plugin.Sum(c => c.ShovelForce));
        }
    }
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
    static class KnifePatch
    {
        static readonly Dictionary<KnifeItem, int> baseForce = new Dictionary<KnifeItem, int>();
        /// <summary>
        /// Works the same way as shovels, keyed per knife and using the KnifeForce sum.
        /// </summary>
        static void Prefix(KnifeItem __instance)
        {
            if (!baseForce.TryGetValue(__instance, out int b)) baseForce[__instance] = b = __instance.knifeHitForce;
            __instance.knifeHitForce = Mathf.Max(1, b + (int)Plugin.Sum(c => c.KnifeForce));
        }
    }
}
