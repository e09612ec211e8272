/*
 * Turns moons registered by LethalLevelLoader into unlock cards, and shows or hides their routes
 * to match the unlocked set. Every access goes through reflection, so when that loader is absent
 * the level list is empty and both BuildCards and Apply do nothing. The round start calls
 * BuildCards before saved state is loaded and Apply after it. The terminal start reapplies
 * visibility, and a new profit quota opens the host's moon vote. The same file also blocks item
 * and vehicle purchases in the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    public static class Moons
    {
        /// <summary>
        /// Looks first for PatchedContent in the loaded plugin's own assembly, then falls back to a
        /// name lookup. A missing type or property gives an empty sequence, not null.
        /// </summary>
        static IEnumerable<object> Extended()
        {
            Type t = null;
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Value.Instance != null && kv.Value.Instance.GetType().Namespace == "LethalLevelLoader")
                { t = kv.Value.Instance.GetType().Assembly.GetType("LethalLevelLoader.PatchedContent"); if (t != null) break; }
            if (t == null) t = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
            var ie = t == null ? null
                   : Traverse.Create(t).Property("ExtendedLevels").GetValue() as System.Collections.IEnumerable;
            return ie != null ? ie.Cast<object>() : Enumerable.Empty<object>();
        }

        static string Name(object e) => Traverse.Create(e).Property("NumberlessPlanetName").GetValue<string>();
        static int Price(object e) => Traverse.Create(e).Property("RoutePrice").GetValue<int>();

        // 가격으로 등급을 나눈다
        static Rarity ByPrice(int p) => p >= 1200 ? Rarity.전설 : p >= 800 ? Rarity.서사 : p >= 500 ? Rarity.희귀 : p >= 200 ? Rarity.고급 : Rarity.일반;

        public static void BuildCards()
        {
            // Old moon cards are removed first, so repeated round starts do not stack copies.
            Plugin.All.RemoveAll(c => c.Moon != null);
            foreach (var e in Extended())
            {
                string n = Name(e); int p = Price(e);
                // Free or unnamed routes get no card, and Apply skips free routes too, so those
                // moons are never hidden.
                if (string.IsNullOrEmpty(n) || p <= 0) continue;
                // Id and Moon are both built from the planet name, and Apply matches UnlockedMoons
                // against that same name.
                Plugin.All.Add(new Card
                {
                    Id = "m_" + n, Moon = n, Special = true,
                    Rarity = ByPrice(p), Name = "좌표: " + n, Category = "행성",
                    Desc = $"행성 {n} 해금 (가격 {p})"
                });
            }
        }

        // 해금 여부에 따라 숨김·잠금만 토글
        public static void Apply()
        {
            foreach (var e in Extended())
            {
                if (Price(e) <= 0) continue;
                bool open = Plugin.UnlockedMoons.Contains(Name(e));
                // Hidden and locked both take the inverse of the unlock, so a name removed from
                // UnlockedMoons hides and locks its route again on the next call.
                Traverse.Create(e).Property("IsRouteHidden").SetValue(!open);
                Traverse.Create(e).Property("IsRouteLocked").SetValue(!open);
            }
        }
    }

    // 할당량이 새로 정해지면 호스트가 행성 투표를 연다
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    static class QuotaMoonVote
    {
        /// <summary>
        /// Only the host opens the vote.
        /// </summary>
        static void Postfix() { if (Plugin.IsHost) Vote.HostBeginMoon(); }
    }

    // 회사 상점의 물건·차량 구매를 가로막는다
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
    static class ShopLock
    {
        /// <summary>
        /// Created on the first blocked purchase and reused after that.
        /// </summary>
        static TerminalNode locked;
        static bool Prefix(Terminal __instance, TerminalNode node)
        {
            // A node that buys neither an item nor a vehicle has both indexes negative and passes
            // through, so browsing and routing still work.
            if (node == null || (node.buyItemIndex < 0 && node.buyVehicleIndex < 0)) return true;
            if (locked == null)
            {
                locked = ScriptableObject.CreateInstance<TerminalNode>();
                locked.displayText = "회사 상점이 봉쇄되었습니다.\n물자는 보급 재능으로만 받을 수 있습니다.\n\n";
                locked.clearPreviousText = true;
            }
            __instance.LoadNewNode(locked);
            // Returning false skips the original method, so its purchase logic never runs and the
            // player sees the lock message instead.
            return false;
        }
    }

    // 단말기가 켜질 때마다 행성 해금 상태를 다시 적용한다
    [HarmonyPatch(typeof(Terminal), "Start")]
    static class TerminalMoons
    {
        /// <summary>
        /// Runs on every terminal start, so route visibility matches UnlockedMoons at that moment.
        /// </summary>
        static void Postfix() => Moons.Apply();
    }
}
