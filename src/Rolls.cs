/*
 * Runs the crew's reroll vote and the Harmony gates that hold the game's landing and firing. The
 * host proposes a reroll with an automatic yes, gathers ballots and broadcasts the tally until
 * every connected client answers; ties and yes majorities spend a reroll through Vote.HostReroll.
 * LandingGate blocks StartGame while card votes run and charges owned cards' credit losses after a
 * landing. FireGate holds the firing while a bailout vote decides.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace RENLELIO.Gift
{
    // ------------------------------------------------------------ reroll vote
    // Group vote on spending a reroll to redraw the current page.
    public static class RerollVote
    {
        public static bool Open;
        public static bool MyVoted;
        public static int Yes, No, Total;

        /// <summary>
        /// Host-only ballots keyed by client id, cleared for each new proposal.
        /// </summary>
        static readonly Dictionary<ulong, bool> ballots = new Dictionary<ulong, bool>();
        public static string Names = "";

        public static void HostPropose()
        {
            // Only one proposal runs at a time, only while a non-bailout page is open and only
            // while rerolls remain.
            if (Open || Vote.Offer == null || Vote.Page == Phase.Bailout || Plugin.Rerolls <= 0) return;
            ballots.Clear();
            Open = true;
            MyVoted = false;
            HostBallot(Unity.Netcode.NetworkManager.Singleton.LocalClientId, true);
        }

        public static void HostBallot(ulong id, bool yes)
        {
            if (!Open) return;
            ballots[id] = yes;
            var ids = Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds;
            // Only connected clients are counted. For example, with 4 connected and 2 yes, 1 no,
            // the vote stays open; a fourth no gives 2 against 2, and Yes >= No passes the reroll.
            Yes = ids.Count(i => ballots.TryGetValue(i, out bool v) && v);
            No = ids.Count(i => ballots.TryGetValue(i, out bool v) && !v);
            Total = ids.Count;
            Names = string.Join("|", ids.Where(ballots.ContainsKey)
                .Select(i => (ballots[i] ? "찬성 " : "반대 ") + Vote.PlayerName(i).Replace("|", "")));
            if (id == Unity.Netcode.NetworkManager.Singleton.LocalClientId) MyVoted = true;
            // While answers are missing, the open tally is broadcast so clients can show progress.
            if (Yes + No < Total) { Net.SendRrState(true, Yes, No, Total); return; }
            Open = false;
            Net.SendRrState(false, Yes, No, Total);
            if (Yes >= No) Vote.HostReroll();
            else HUDManager.Instance?.DisplayTip("로그라이크", "리롤 부결", false, false, "LC_Tip1");
        }

        public static void Receive(bool open, int y, int n, int t)
        {
            if (Plugin.IsHost) return;
            // A closed-to-open change marks a new proposal, so the local vote flag resets.
            if (open && !Open)
            {
                // A fresh proposal — even one reusing these exact counts.
                MyVoted = false;
            }
            Open = open; Yes = y; No = n; Total = t;
        }
    }

    // ------------------------------------------------------------ plumbing
    // Holds the landing until the host's boon and curse votes are done.
    // Host-only.
    [HarmonyPatch(typeof(StartOfRound), "StartGame")]
    static class LandingGate
    {
        public static bool Landing;

        static bool Prefix()
        {
            if (!Plugin.IsHost) return true;
            // PassThrough is consumed by one call, and marks that call as a landing.
            if (Vote.PassThrough) { Vote.PassThrough = false; Landing = true; return true; }
            // Further StartGame calls are refused while a page is open.
            if (Vote.Offer != null) return false;
            // Landings at the company building skip the card votes.
            if (StartOfRound.Instance.currentLevel != null && StartOfRound.Instance.currentLevel.sceneName == "CompanyBuilding")
            {
                Landing = true; return true;
            }
            Landing = !Vote.HostBegin();   // ship lands after the last card
            return Landing;
        }

        static void Postfix()
        {
            // Harmony runs postfixes even when the prefix blocked the call, so Landing limits the
            // charge to calls that actually went through.
            if (!Landing) return;
            Landing = false;

            // Owned cards' credit losses come out of the group credits on landing.
            int loss = (int)Plugin.Sum(c => c.CreditLoss);
            if (loss <= 0) return;
            var t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t == null) return;
            // Credits are clamped at zero and then synced through the terminal's RPC.
            t.groupCredits = UnityEngine.Mathf.Max(0, t.groupCredits - loss);
            t.SyncGroupCreditsServerRpc(t.groupCredits, t.numberOfItemsInDropship);
        }
    }

    // ------------------------------------------------------------ bailout
    // Getting fired with a plague at risk opens a bailout vote first.
    [HarmonyPatch(typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc")]
    static class FireGate
    {
        static bool Prefix(object[] __args)
        {
            if (!Plugin.IsHost) return true;
            if (Vote.FirePass) { Vote.FirePass = false; return true; }
            // A copy of the arguments is kept for Finish to replay. A started bailout vote returns
            // false and blocks this firing.
            return !Vote.HostBeginBailout(__args.Clone() as object[]);
        }
    }
}
