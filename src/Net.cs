/*
 * Carries the card vote between host and clients as named custom messages and runs the host's
 * tally. The host opens a page with Open, which broadcasts the offer and applies it locally.
 * Client picks reach the host through SendVote, and each change re-broadcasts a status summary.
 * When every connected client has locked in, or the deadline triggers HostTimeout, Finish picks
 * the winner, applies and mirrors it, then chains to the curse page, settles a bailout, or resumes
 * the landing. Health is mirrored separately, and each late joiner is sent the host's card state
 * when it connects.
 */
using HarmonyLib;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using BepInEx.Bootstrap;

namespace RENLELIO.Gift
{
    // ------------------------------------------------------------ network
    public static class Net
    {
        const string MOffer = "RENLELIO_Offer";     // host -> all: cards + phase
        const string MVote = "RENLELIO_Vote";       // client -> host: my choice
        const string MStatus = "RENLELIO_Status";   // host -> all: done/total + voters
        const string MResult = "RENLELIO_Result";   // host -> all: winning card id
        const string MState = "RENLELIO_State";     // host -> all: unlocked + flags
        const string MHp = "RENLELIO_Hp";           // either way: damage mirror
        const string MRrOpen = "RENLELIO_RrOpen";   // host -> all: reroll-vote state
        const string MRrBallot = "RENLELIO_RrBallot"; // client -> host: yes/no

        static NetworkManager NM => NetworkManager.Singleton;

        /// <summary>
        /// Each message is built in one temporary 8192-byte writer. A null target broadcasts to all
        /// clients; otherwise the message goes to that single client id, and callers use 0 for the
        /// server.
        /// </summary>
        static void Send(string msg, ulong? to, Action<FastBufferWriter> write)
        {
            using (var w = new FastBufferWriter(8192, Unity.Collections.Allocator.Temp))
            {
                write(w);
                if (to.HasValue)
                    NM.CustomMessagingManager.SendNamedMessage(msg, to.Value, w);
                else
                    NM.CustomMessagingManager.SendNamedMessageToAll(msg, w);
            }
        }

        /// <summary>
        /// Each handler must read its fields in exactly the order the matching Send method writes
        /// them. The vote, ballot and connection hooks are registered only on the server, so
        /// IsServer must already be valid when this runs.
        /// </summary>
        public static void Register()
        {
            var cm = NM.CustomMessagingManager;
            cm.RegisterNamedMessageHandler(MOffer, (s, r) => {
                r.ReadValueSafe(out string ids, false);
                r.ReadValueSafe(out int ph, default);
                r.ReadValueSafe(out string extra, false);
                // The host's remaining reroll count travels with every offer, so clients show the
                // same number.
                r.ReadValueSafe(out int rr, default);
                Vote.ReceiveOffer(ids, (Phase)ph, extra);
                Plugin.Rerolls = rr;
            });
            cm.RegisterNamedMessageHandler(MStatus, (s, r) => {
                r.ReadValueSafe(out int d, default); r.ReadValueSafe(out int t, default);
                r.ReadValueSafe(out string vs, false);
                Vote.Done = d; Vote.Total = t;
                Vote.SetVoters(vs);
            });
            cm.RegisterNamedMessageHandler(MResult, (s, r) => {
                r.ReadValueSafe(out string id, false);
                r.ReadValueSafe(out bool close, default);
                // The host already applied the card in Finish before broadcasting, so it ignores
                // this message to avoid applying the card twice.
                if (!Plugin.IsHost)
                {
                    Card c = Plugin.ById(id);
                    if (c != null) Plugin.ApplyCard(c, false);
                    if (close) Vote.Close();
                }
            });
            cm.RegisterNamedMessageHandler(MState, (s, r) => {
                r.ReadValueSafe(out string ids, false);
                r.ReadValueSafe(out string moons, false);
                r.ReadValueSafe(out bool skip, default);
                if (!Plugin.IsHost)
                {
                    Plugin.SetFromIds(ids, moons, skip);
                    // A state push ends a bailout page on clients, because Finish sends state on
                    // both bailout outcomes instead of a close result.
                    if (Vote.Page == Phase.Bailout) Vote.Close();
                }
            });
            cm.RegisterNamedMessageHandler(MHp, (s, r) => {
                r.ReadValueSafe(out int i, default); r.ReadValueSafe(out int hp, default);
                // On the server, a health update is accepted only from the client that controls
                // that player index, and is then rebroadcast to everyone. Clients apply whatever
                // the server sends.
                if (NM.IsServer && !OwnsPlayer(s, i)) return;
                SetHp(i, hp);
                if (NM.IsServer) Send(MHp, null, w =>
                {
                    w.WriteValueSafe(i);
                    w.WriteValueSafe(hp);
                });
            });
            cm.RegisterNamedMessageHandler(MRrOpen, (s, r) => {
                r.ReadValueSafe(out bool open, default);
                r.ReadValueSafe(out int y, default);
                r.ReadValueSafe(out int n, default);
                r.ReadValueSafe(out int t, default);
                r.ReadValueSafe(out string names, false);
                // The host built Names itself in HostBallot, so it keeps its own copy.
                if (!Plugin.IsHost) RerollVote.Names = names;
                RerollVote.Receive(open, y, n, t);
            });
            if (NM.IsServer)
            {
                cm.RegisterNamedMessageHandler(MRrBallot, (s, r) => {
                    r.ReadValueSafe(out bool v, default);
                    RerollVote.HostBallot(s, v);
                });
                cm.RegisterNamedMessageHandler(MVote, (s, r) => {
                    r.ReadValueSafe(out int c, default);
                    r.ReadValueSafe(out bool d, default);
                    Vote.HostReceive(s, c, d);
                });
                NM.OnClientConnectedCallback += id => {
                    // Late joiners receive the current card state; the host's own connection is
                    // skipped.
                    if (id != NM.LocalClientId) SendState(id);
                };
                // A departing client's pick and lock are removed and an open reroll poll is
                // recounted, so it cannot hold the all-done check or the poll open.
                NM.OnClientDisconnectCallback += Vote.HostDrop;
            }
        }
        /// <summary>
        /// True only when idx lies inside allPlayerScripts and that slot's actualClientId equals
        /// the sender.
        /// </summary>
        static bool OwnsPlayer(ulong sender, int idx)
        {
            var all = StartOfRound.Instance?.allPlayerScripts;
            return all != null && idx >= 0 && idx < all.Length && all[idx] != null
                && all[idx].actualClientId == sender;
        }
        static void SetHp(int idx, int hp)
        {
            var all = StartOfRound.Instance?.allPlayerScripts;
            if (all == null || idx < 0 || idx >= all.Length) return;
            // The local player's health is never overwritten by a mirrored value.
            if (all[idx] == GameNetworkManager.Instance.localPlayerController) return;
            all[idx].health = hp;
        }
        public static void SendHp(PlayerControllerB p)
        {
            // playerClientId is used as the index into allPlayerScripts, which matches how SetHp
            // and OwnsPlayer look the player up on receipt.
            int idx = (int)p.playerClientId, hp = p.health;
            // The host broadcasts directly. A client sends to the server, which checks ownership
            // and rebroadcasts.
            if (NM.IsServer) Send(MHp, null, w =>
            {
                w.WriteValueSafe(idx);
                w.WriteValueSafe(hp);
            });
            else Send(MHp, 0, w =>
            {
                w.WriteValueSafe(idx);
                w.WriteValueSafe(hp);
            });
        }

        public static void SendRrState(bool open, int y, int n, int t)
        {
            Send(MRrOpen, null, w =>
            {
                w.WriteValueSafe(open);
                w.WriteValueSafe(y);
                w.WriteValueSafe(n);
                w.WriteValueSafe(t);
                w.WriteValueSafe(RerollVote.Names ?? "");
            });
        }
        public static void SendRrBallot(bool yes)
        {
            // The host records its own ballot directly instead of messaging itself.
            if (Plugin.IsHost) RerollVote.HostBallot(NM.LocalClientId, yes);
            else Send(MRrBallot, 0, w => { w.WriteValueSafe(yes); });
        }

        public static void SendOffer(string offer, Phase phase, string extra)
        {
            Send(MOffer, null, w =>
            {
                w.WriteValueSafe(offer);
                w.WriteValueSafe((int)phase);
                // On the bailout page, extra carries the id of the plague at risk. Nulls are
                // written as empty strings.
                w.WriteValueSafe(extra ?? "");
                w.WriteValueSafe(Plugin.Rerolls);
            });
        }
        public static void SendVote(int choice, bool done)
        {
            if (Plugin.IsHost) Vote.HostReceive(NM.LocalClientId, choice, done);
            else Send(MVote, 0, w =>
            {
                w.WriteValueSafe(choice);
                w.WriteValueSafe(done);
            });
        }
        public static void SendStatus(int done, int total, string voters)
        {
            Send(MStatus, null, w =>
            {
                w.WriteValueSafe(done);
                w.WriteValueSafe(total);
                w.WriteValueSafe(voters ?? "");
            });
        }
        public static void SendResult(Card c, bool close)
        {
            Send(MResult, null, w =>
            {
                // A null card is sent as an empty id and is paired with close=true just to shut
                // the window.
                w.WriteValueSafe(c == null ? "" : c.Id);
                w.WriteValueSafe(close);
            });
        }
        public static void SendState(ulong? to)
        {
            // Only the server sends state; a call on a client does nothing.
            if (NM == null || !NM.IsServer) return;
            Send(MState, to, w =>
            {
                w.WriteValueSafe(Plugin.IdString);
                // Unlocked moons are joined with commas, and SetFromIds parses them on the client.
                w.WriteValueSafe(string.Join(",", Plugin.UnlockedMoons));
                w.WriteValueSafe(Plugin.SkipNextCurse);
            });
        }
    }

    // ------------------------------------------------------------ voting
    public static class Vote
    {
        /// <summary>
        /// Offer is null whenever no page is open. The begin methods and LandingGate use that as
        /// the check for a vote already in progress.
        /// </summary>
        public static List<Card> Offer;
        public static Phase Page;
        public static Card BailPlague;
        /// <summary>
        /// Arguments of the blocked fire RPC, replayed by Finish if the crew chooses to be fired.
        /// </summary>
        public static object[] FireArgs;
        public static int MyChoice = -1;
        public static bool MyDone;
        public static int Done, Total;
        // Who has locked in: choice index -> display names.
        public static Dictionary<int, List<string>> Voters
            = new Dictionary<int, List<string>>();
        public const float VoteSeconds = 60f;
        /// <summary>
        /// Realtime at which the host should call HostTimeout; float.MaxValue means no deadline is
        /// pending.
        /// </summary>
        public static float Deadline = float.MaxValue;

        /// <summary>
        /// Host-only tallies. choices holds each client's latest pick, locked or not, and done
        /// holds the clients that locked in.
        /// </summary>
        static readonly Dictionary<ulong, int> choices
            = new Dictionary<ulong, int>();
        static readonly HashSet<ulong> done
            = new HashSet<ulong>();

        /// <summary>
        /// Parses "index:name" pairs joined by '|'. For example, "0:P1|2:P2" gives {0:[P1],
        /// 2:[P2]}. Pairs with no colon, a leading colon or a non-numeric index are skipped, and
        /// the Replace calls strip any further colons from the name.
        /// </summary>
        public static void SetVoters(string vs)
        {
            Voters.Clear();
            if (string.IsNullOrEmpty(vs)) return;
            foreach (var pair in vs.Split('|'))
            {
                int i = pair.IndexOf(':');
                if (i <= 0 || !int.TryParse(pair.Substring(0, i), out int c)) continue;
                if (!Voters.TryGetValue(c, out var list)) Voters[c] = list = new List<string>();
                list.Add(pair.Substring(i + 1).Replace("|", "").Replace(":", ""));
            }
        }

        public static string PlayerName(ulong id)
        {
            // Matches the player script with this client id that is either controlled or owned. It
            // falls back to "Player <id>" when there is no match or the name is empty.
            var p = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(
                x => x != null && x.actualClientId == id && (x.isPlayerControlled || x.IsOwner));
            return p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : "Player " + id;
        }
        /// <summary>
        /// PassThrough and FirePass each let exactly one re-entered StartGame or fire RPC past its
        /// Harmony gate.
        /// </summary>
        public static bool PassThrough;
        public static bool FirePass;

        // ---- host
        public static bool HostBegin()
        {
            // Returns true when a page opened and the landing must wait, and false when there is
            // nothing to vote on.
            var o = Plugin.MakeBoonOffer();
            if (o.Count == 0) return HostCursePage(); // nothing to gift, go straight to the curse page
            Open(o, Phase.Boon, "");
            return true;
        }
        /// <summary>
        /// Up to three unowned moon cards, shuffled by sorting on random keys.
        /// </summary>
        static List<Card> MakeMoonOffer() =>
            Plugin.All.Where(c => c.Moon != null && !Plugin.Owned.Contains(c))
                .OrderBy(c => UnityEngine.Random.value).Take(3).ToList();
        public static void HostBeginMoon()
        {
            // A moon page never replaces a page that is already open.
            if (Offer != null) return;
            var o = MakeMoonOffer();
            if (o.Count > 0) Open(o, Phase.Moon, "");
        }

        static bool HostCursePage()
        {
            // The skip flag cancels exactly one curse page. The cleared flag is saved and
            // broadcast so clients clear it too, and false lets the landing go ahead.
            if (Plugin.SkipNextCurse)
            {
                Plugin.SkipNextCurse = false;
                Plugin.Save();
                Net.SendState(null);
                return false;
            }
            var o = Plugin.MakeCurseOffer();
            if (o.Count == 0) return false;
            Open(o, Phase.Curse, "");
            return true;
        }

        static void Open(List<Card> o, Phase page, string extra)
        {
            // Clearing the tallies first means no vote from an earlier page carries over,
            // including after a reroll.
            choices.Clear(); done.Clear();
            string enc = string.Join(";", o.Select(c => c.Id));
            Net.SendOffer(enc, page, extra);
            ReceiveOffer(enc, page, extra);
            // Broadcasts the opening 0/N status; it also finishes at once if Total were already
            // met.
            Status();
        }

        // Host only: spend a reroll and redraw the current page.
        public static void HostReroll()
        {
            // A reroll redraws the current boon, moon or curse page and never a bailout page. The
            // reroll is spent and saved before the new offer opens.
            if (Offer == null || Page == Phase.Bailout || Plugin.Rerolls <= 0) return;
            Plugin.Rerolls--; Plugin.Save();
            Open(Page == Phase.Boon ? Plugin.MakeBoonOffer() : Page == Phase.Moon ? MakeMoonOffer() : Plugin.MakeCurseOffer(), Page, "");
        }

        public static bool HostBeginBailout(object[] fireArgs)
        {
            // Only one bailout is allowed per save, and none while another page is open. A vote
            // opens only when the curse PickCurse(true) returns is a plague, and its id rides
            // along as extra.
            if (Plugin.BailoutUsed || Offer != null) return false;
            var c = Plugin.PickCurse(true);
            if (c == null || !c.Plague) return false; // nothing at risk
            FireArgs = fireArgs;
            Open(new List<Card> { Plugin.ById("x_bail"), Plugin.ById("x_fire") },
                 Phase.Bailout, c.Id);
            return true;
        }

        public static void ReceiveOffer(string enc, Phase page, string extra)
        {
            Page = page;
            BailPlague = Plugin.ById(extra);
            // Ids that ById cannot resolve are dropped from the offer.
            Offer = enc.Split(';').Select(Plugin.ById).Where(c => c != null).ToList();
            MyChoice = -1; MyDone = false; Done = 0;
            Voters.Clear();
            RerollVote.Open = false;
            // Each machine starts its own 60-second countdown from its local realtime clock.
            Deadline = UnityEngine.Time.realtimeSinceStartup + VoteSeconds;
            Sfx.Play(() => Sfx.Open);
        }

        public static void Close()
        {
            // The closing sound plays only when a page was actually open.
            if (Offer != null) Sfx.Play(() => Sfx.Close);
            Offer = null; MyChoice = -1; MyDone = false;
            RerollVote.Open = false;
        }

        public static void HostReceive(ulong id, int choice, bool isDone)
        {
            // Picks that arrive with no page open, or with an out-of-range index, are ignored.
            // Sending again replaces the earlier pick, and done=false unlocks it.
            if (Offer == null || choice < 0 || choice >= Offer.Count) return;
            choices[id] = choice;
            if (isDone) done.Add(id); else done.Remove(id);
            Status();
        }
        public static void HostDrop(ulong id)
        {
            choices.Remove(id); done.Remove(id);
            if (Offer != null) Status();
            // The proposer's yes, cast again, recounts an open reroll poll without the leaver.
            if (RerollVote.Open) RerollVote.HostBallot(NetworkManager.Singleton.LocalClientId, true);
        }

        static void Status()
        {
            var ids = NetworkManager.Singleton.ConnectedClientsIds;
            // Only currently connected ids are counted, so entries from disconnected clients never
            // add to Done. For example, with 3 connected and 3 locked, Finish runs immediately.
            Done = ids.Count(done.Contains);
            Total = ids.Count;
            string vs = string.Join("|", ids.Where(i => done.Contains(i) && choices.ContainsKey(i))
                .Select(i => choices[i] + ":" + PlayerName(i)));
            SetVoters(vs);
            Net.SendStatus(Done, Total, vs);
            if (Done >= Total && Total > 0) Finish();
        }

        public static void HostTimeout()
        {
            // The deadline is reset before finishing, so later checks after expiry cannot call
            // Finish again.
            Deadline = float.MaxValue; // fires once
            if (Offer != null) Finish();
        }

        static void Finish()
        {
            var ids = NetworkManager.Singleton.ConnectedClientsIds;
            // Majority wins; ties go to the host, otherwise fair.
            var counts = new int[Offer.Count];
            // Every connected client's latest pick counts toward the tally, even if it was never
            // locked in.
            foreach (ulong id in ids)
                if (choices.TryGetValue(id, out int pick)) counts[pick]++;
            int max = counts.Max();
            // Example: counts [2,2,1] gives tied = [0,1]. If the host picked 1, index 1 wins; if
            // the host picked 2 or nothing, a random tied index wins. With no picks at all, every
            // card ties.
            var tied = Enumerable.Range(0, counts.Length).Where(i => counts[i] == max).ToList();
            int win = tied[0];
            if (tied.Count > 1)
            {
                if (choices.TryGetValue(NetworkManager.Singleton.LocalClientId, out int host) && tied.Contains(host))
                    win = host;
                else
                    win = tied[UnityEngine.Random.Range(0, tied.Count)];
            }
            var c = Offer[win];

            if (Page == Phase.Bailout)
            {
                var plague = BailPlague;
                // The page is closed before the outcome, so no offer is open when the replayed
                // fire RPC reaches FireGate.
                Close();
                if (c.Id == "x_bail")
                {
                    Plugin.BailoutUsed = true;
                    Plugin.Owned.Add(plague);
                    // Approval keeps the plague as owned, skips the next curse page, resets the
                    // quota progress through the game's RPC, then saves and broadcasts, which also
                    // closes the clients' page.
                    Plugin.SkipNextCurse = true;
                    var td = TimeOfDay.Instance;
                    td.SyncNewProfitQuotaClientRpc(td.profitQuota, 0, td.timesFulfilledQuota);
                    Plugin.Save();
                    Net.SendState(null);
                    HUDManager.Instance?.DisplayTip("로그라이크", "구제 승인 — 역병 " + plague.Name, false, false, "LC_Tip1");
                }
                else
                {
                    Net.SendState(null);
                    // The saved fire RPC is replayed by reflection, and FirePass lets it through
                    // FireGate once.
                    FirePass = true;
                    AccessTools.Method(typeof(StartOfRound), "FirePlayersAfterDeadlineClientRpc")
                               .Invoke(StartOfRound.Instance, FireArgs);
                }
                return;
            }

            // A moon page sends its card and then a close, but does not chain to another page or
            // resume a landing.
            if (Page == Phase.Moon)
            {
                Plugin.ApplyCard(c, true);
                Net.SendResult(c, false);
                Net.SendResult(null, true);
                Close();
                return;
            }

            if (Page == Phase.Boon)
            {
                Plugin.ApplyCard(c, true);
                Net.SendResult(c, false);
                // If a curse page opens, this window stays up and Finish runs again for that page;
                // otherwise control falls through to closing and landing.
                if (HostCursePage()) return; // curse page follows, same offering window
            }
            else
            {
                Plugin.ApplyCard(c, true);
                Net.SendResult(c, false);
            }
            Net.SendResult(null, true);
            Close();

            // Re-entering StartGame with PassThrough set makes LandingGate let the call through
            // and mark the landing for its credit charge.
            PassThrough = true;
            StartOfRound.Instance.StartGame(); // re-enters StartGame, lets the landing through
        }
    }
}
