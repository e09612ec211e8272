/*
 * Runs the in-game side of the card vote. A Harmony prefix freezes mouse look while an offer is
 * open. An IMGUI behaviour draws the offer, the timer, the reroll poll and the owned-card list,
 * and static helpers turn terminal items and level enemies into cards and apply owned cards to
 * credits, item spawns and spawn rarities. VoteUI reads the shared vote state (Vote.Offer,
 * Vote.Page, Vote.MyChoice, RerollVote) on every GUI pass and sends clicks out through
 * Net.SendVote and Net.SendRrBallot, playing Sfx clips found by reflection on the HUD and
 * terminal. Shop.BuildCards and Enemies.BuildCards first remove their own cards from Plugin.All,
 * by id prefix or EnemyName, so repeated calls replace cards instead of duplicating them.
 * Enemies.ApplyWeights caches each spawn entry's first-seen rarity so owned modifiers always scale
 * that base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift;

/// <summary>
/// Returning false from a Harmony prefix skips the original PlayerLookInput, so camera look is
/// blocked for as long as Vote.Offer is non-null and the freed cursor can move over the cards.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
internal static class LookLock
{
    private static bool Prefix() => Vote.Offer == null;
}

public static class Sfx
{
    /// <summary>
    /// These are resolved lazily on the first Play and may stay null if no candidate field exists,
    /// in which case Play stays silent.
    /// </summary>
    public static AudioClip Open, Close, Click, Confirm;
    /// <summary>
    /// Set only once HUDManager exists, so calls made before the HUD loads try the lookup again
    /// next time.
    /// </summary>
    private static bool loaded;

    /// <summary>
    /// Tries each field name in order on the object's runtime type and returns the first AudioClip,
    /// or the first element of a non-empty AudioClip array. Missing fields are skipped, so an
    /// absent name falls through to the next candidate or to the caller's ?? fallback.
    /// </summary>
    private static AudioClip Get(object o, params string[] names)
    {
        if (o == null) return null;
        foreach (var f in names)
        {
            var fi = AccessTools.Field(o.GetType(), f);
            if (fi == null) continue;
            var v = fi.GetValue(o);
            if (v is AudioClip c) return c;
            if (v is AudioClip[] arr && arr.Length > 0) return arr[0];
        }
        return null;
    }

    static void Load()
    {
        var hud = HUDManager.Instance;
        // The terminal may be null here; Get returns null for a null object, so the fallback
        // chains below still run.
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (hud == null) return;
        loaded = true;
        Open = Get(hud, "globalNotificationSFX", "displayCollectedScrapSFX")
            ?? Get(t, "enterTerminalSFX");
        Close = Get(t, "leaveTerminalSFX")
            ?? Get(hud, "displayCollectedScrapSFXSmall");
        Click = Get(t, "keyboardClips") ?? Get(hud, "scanSFX");
        // Confirm falls back to Click, so confirming is audible whenever any click clip was found.
        Confirm = Get(hud, "levelIncreaseSFX", "reachedQuotaSFX") ?? Click;
        Plugin.Log.LogInfo("Sfx open=" + Open?.name + " close=" + Close?.name + " click=" + Click?.name + " confirm=" + Confirm?.name);
    }

    /// <summary>
    /// The clip is passed as a delegate so it is read after Load has run; passing Sfx.Click
    /// directly would hand over null on the very first call. Any exception is swallowed so a sound
    /// failure never breaks the GUI callback that called it.
    /// </summary>
    public static void Play(Func<AudioClip> f)
    {
        try
        {
            if (!loaded) Load();
            var c = f();
            var src = HUDManager.Instance?.UIAudio;
            if (src != null && c != null) src.PlayOneShot(c, 0.8f);
        }
        catch { }
    }
}

public class VoteUI : MonoBehaviour
{
    /// <summary>
    /// Indexed by (int)Card.Rarity, so the five entries must follow the enum's order and count.
    /// </summary>
    public static readonly Color[] RarityColor =
    {
        new Color32(0xcc,0xcc,0xcc,0xff),new Color32(0x33,0xff,0x33,0xff),new Color32(0x33,0xaa,0xff,0xff),
        new Color32(0xff,0x33,0xff,0xff),new Color32(0xff,0xdd,0x00,0xff),
    };
    public static readonly Color CurseColor = new Color32(0xff, 0x33, 0x33, 0xff);
    public static readonly Color PlagueColor = new Color32(0xc9, 0x9b, 0xff, 0xff);
    private static readonly Color AccentBoon = new Color(0.47f, 0.86f, 0.60f);
    private static readonly Color AccentCurse = new Color(1.00f, 0.54f, 0.54f);
    private static readonly Color AccentPlague = new Color(0.79f, 0.61f, 1.00f);
    /// <summary>
    /// Records that this behaviour freed the cursor, so the lock is restored once after a vote ends
    /// rather than forced on every frame.
    /// </summary>
    private bool cursorTaken;
    /// <summary>
    /// Lets the map camera be switched back on once when the MapOff card is no longer owned,
    /// without overriding the game's own control of that camera afterwards.
    /// </summary>
    private bool mapWasOff;

    private static Texture2D px;
    static void Fill(Rect r, Color c)
    {
        if (px == null) { px = new Texture2D(1, 1); px.SetPixel(0, 0, Color.white); px.Apply(); }
        var prev = GUI.color; GUI.color = c; GUI.DrawTexture(r, px); GUI.color = prev;
    }
    static void Frame(Rect r, Color c, float t)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    void Update()
    {
        var m = StartOfRound.Instance?.mapScreen;
        if (m != null && m.cam != null)
        {
            // While any owned card has MapOff, the ship map camera is disabled again on every
            // frame.
            var off = Plugin.Has(c => c.MapOff);
            if (off) m.cam.enabled = false;
            else if (mapWasOff) m.cam.enabled = true;
            mapWasOff = off;
        }

        var lp = GameNetworkManager.Instance?.localPlayerController;
        // While an offer is shown, the cursor is freed each frame and inTerminalMenu is set so the
        // player is treated as busy in a menu; the early return keeps the restore branch below
        // from running.
        if (Vote.Offer != null && lp != null)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            lp.inTerminalMenu = true;
            cursorTaken = true;
            return;
        }
        if (cursorTaken && lp != null)
        {
            cursorTaken = false;
            lp.inTerminalMenu = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    /// <summary>
    /// The owned-card list is drawn whenever a round object exists, even with no vote open;
    /// everything after the Offer check is drawn only during a vote.
    /// </summary>
    void OnGUI()
    {
        if (StartOfRound.Instance == null) return;
        DrawOwned();
        if (Vote.Offer == null) return;

        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color32(0x08, 0x0d, 0x13, 0xdc));

        // Title (fixed, renders before cards)
        {
            var tst = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            string head = Vote.Page == Phase.Bailout ? "할당량 미달 — 구제 요청 투표"
                : Vote.Page == Phase.Moon ? "행성 해금 — 회사 납품 보상"
                : Vote.Page == Phase.Boon ? "재능 선택 (1/2)" : "저주 선택 (2/2)";
            GUI.Label(new Rect(0, Screen.height * 0.12f, Screen.width, 40), head, tst);
        }
        {
            // Version watermark — top right, clear of the owned cards at the left.
            var wm = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperRight };
            wm.normal.textColor = new Color(0.60f, 0.64f, 0.68f);
            GUI.Label(new Rect(0, 8, Screen.width - 16, 20), "RENLELIO's Lethal Goes Rogue(Like)! " + Plugin.Version, wm);
        }

        // With more than three cards the width shrinks to fit. For example, on a 1920-pixel screen
        // with 6 cards, (1920 − 120 − 5×24) / 6 = 280, so cw is 280 with 24-pixel gaps. With three
        // or fewer cards it stays 300 with 30-pixel gaps.
        float cw = Vote.Offer.Count > 3 ? Mathf.Min(300f, (Screen.width - 120f - (Vote.Offer.Count - 1) * 24f) / Vote.Offer.Count) : 300f;
        float ch = 400f, gap = Vote.Offer.Count > 3 ? 24 : 30;
        float total = Vote.Offer.Count * cw + (Vote.Offer.Count - 1) * gap;
        // Centres the row: three cards give a total of 3×300 + 2×30 = 960, so x0 is 480 on a
        // 1920-pixel screen.
        float x0 = (Screen.width - total) / 2f;
        float cardY = Screen.height * 0.22f;
        var nameSt = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        var descSt = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true };
        var metaSt = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.UpperCenter };
        var rbotSt = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.UpperCenter };
        rbotSt.normal.textColor = new Color32(0x9a, 0xa4, 0xae, 0xff);
        descSt.normal.textColor = new Color32(0xf1, 0xf4, 0xf5, 0xff);
        for (int i = 0; i < Vote.Offer.Count; i++)
        {
            var c = Vote.Offer[i];
            var r = new Rect(x0 + i * (cw + gap), cardY, cw, ch);
            bool mine = Vote.MyChoice == i;
            // Plague takes precedence over Curse, which takes precedence over rarity colour, so a
            // card that is both curse and plague is drawn in the plague colour.
            var col = c.Plague ? PlagueColor : c.Curse ? CurseColor : RarityColor[(int)c.Rarity];
            var accent = c.Plague ? AccentPlague : c.Curse ? AccentCurse : AccentBoon;
            Fill(r, new Color(0.03f, 0.06f, 0.1f, 0.97f));
            Frame(r, mine ? new Color32(0x69, 0xd8, 0xcd, 0xff) : accent, mine ? 4 : 2);
            var bodyText = c.Desc;
            // The bail card appends whatever plague Vote.BailPlague currently holds, so voters see
            // the penalty that comes with choosing it.
            if (c.Id == "x_bail" && Vote.BailPlague != null)
                bodyText += "\n\n역병: " + Vote.BailPlague.Name + "\n" + Vote.BailPlague.Desc;
            var foot = c.Plague ? "역병" : c.Curse ? "저주" : c.Rarity.ToString();
            nameSt.normal.textColor = col;
            metaSt.normal.textColor = col;
            GUI.Label(new Rect(r.x + 10, r.y + 36, cw - 20, 60), c.Name, nameSt);
            GUI.Label(new Rect(r.x, r.y + 100, cw, 22), foot, metaSt);
            GUI.Label(new Rect(r.x, r.y + 124, cw, 20), c.Kind, rbotSt);
            GUI.Label(new Rect(r.x, r.y + 144, cw, 20), c.Category, rbotSt);
            // accent divider, then description
            Fill(new Rect(r.x + 24, r.y + 172, cw - 48, 1), accent * 0.6f);
            GUI.Label(new Rect(r.x + 18, r.y + 186, cw - 36, ch - 198), bodyText, descSt);
            // Voter names stack upward from the card's bottom edge, 22 pixels apart, with the last
            // name lowest.
            if (Vote.Voters.TryGetValue(i, out var vnames))
            {
                var vs = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                vs.normal.textColor = new Color(0.41f, 0.85f, 0.80f);
                for (int k = 0; k < vnames.Count; k++)
                    GUI.Label(new Rect(r.x + 10, r.yMax - 28 - (vnames.Count - 1 - k) * 22, cw - 20, 22), vnames[k], vs);
            }
            // An invisible button covering the whole card turns any click on it into a selection;
            // labels do not take clicks, so they do not block it. Each click sends a non-final
            // vote, and the choice can change until the player confirms.
            if (!Vote.MyDone && GUI.Button(new Rect(r.x, r.y, r.width, r.height), GUIContent.none, GUIStyle.none))
            {
                Vote.MyChoice = i; Net.SendVote(i, false);
                Sfx.Play(() => Sfx.Click);
            }
        }
        var cb = new Rect(Screen.width / 2 - 120, cardY + ch + 30, 240, 48);
        GUI.enabled = Vote.MyChoice >= 0 && !Vote.MyDone;
        var ok = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
        {
            float remain = Mathf.Max(0, Vote.Deadline - Time.realtimeSinceStartup);
            // The countdown is hidden while more than an hour remains, so a far-off Deadline shows
            // no timer at all.
            if (remain < 3600f)
            {
                var clockSt = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                clockSt.normal.textColor = remain <= 10f ? new Color(1f, 0.33f, 0.33f) : new Color(0.85f, 0.88f, 0.92f);
                GUI.Label(new Rect(cb.x, cb.y - 34f, cb.width, 30f), string.Format("남은 시간 {0}초", Mathf.CeilToInt(remain)), clockSt);
                // Only the host ends a timed-out vote, and not while a reroll poll is open, so the
                // poll can finish first. The check repeats on every GUI pass for as long as the
                // offer stays open after expiry.
                if (Plugin.IsHost && remain <= 0f && !RerollVote.Open) Vote.HostTimeout();
            }
        }
        // Confirming sends the current choice with the final flag set; MyDone then disables both
        // this button and the card buttons.
        if (GUI.Button(cb, Vote.MyDone ? "투표 완료됨" : "투표 완료", ok)) { Vote.MyDone = true; Net.SendVote(Vote.MyChoice, true); Sfx.Play(() => Sfx.Confirm); }
        GUI.enabled = true;
        // Reroll is allowed on every vote page; Bailout has no choice at all.
        if (Plugin.IsHost && Vote.Page != Phase.Bailout)
        {
            // Proposing is disabled when no rerolls remain or a poll is already open. Non-host
            // players only see the remaining count.
            GUI.enabled = Plugin.Rerolls > 0 && !RerollVote.Open;
            if (GUI.Button(new Rect(cb.xMax + 20, cb.y + 6, 160, 36), string.Format("리롤 제안 ({0})", Plugin.Rerolls), ok))
            {
                RerollVote.HostPropose();
                Sfx.Play(() => Sfx.Click);
            }
            GUI.enabled = true;
        }
        else if (Vote.Page != Phase.Bailout)
            GUI.Label(new Rect(cb.xMax + 20, cb.y + 12, 200, 30), string.Format("리롤 {0} (호스트)", Plugin.Rerolls), metaSt);
        if (RerollVote.Open)
        {
            var pr = new Rect(Screen.width / 2 - 200, cb.yMax + 44, 400, 60);
            Fill(pr, new Color(0.06f, 0.09f, 0.13f, 0.97f));
            Frame(pr, new Color32(0xff, 0xd1, 0x66, 0xff), 2f);
            GUI.Label(new Rect(pr.x, pr.y + 4, pr.width, 20),
                string.Format("호스트가 리롤을 제안했습니다 — 찬성 {0} / 반대 {1} / {2}", RerollVote.Yes, RerollVote.No, RerollVote.Total), metaSt);
            if (!string.IsNullOrEmpty(RerollVote.Names))
            {
                var ns = new GUIStyle(metaSt) { alignment = TextAnchor.MiddleCenter };
                // Names arrives as one pipe-separated string, which is drawn one entry per line
                // below the panel.
                var parts = RerollVote.Names.Split('|');
                for (int k = 0; k < parts.Length; k++)
                    GUI.Label(new Rect(pr.x, pr.yMax + 4 + k * 20, pr.width, 20), parts[k], ns);
            }
            // Both ballot buttons stay disabled while MyVoted is set, so each player casts one
            // ballot.
            GUI.enabled = !RerollVote.MyVoted;
            if (GUI.Button(new Rect(pr.x + 60, pr.y + 26, 120, 28), "찬성")) { RerollVote.MyVoted = true; Net.SendRrBallot(true); Sfx.Play(() => Sfx.Confirm); }
            if (GUI.Button(new Rect(pr.x + 220, pr.y + 26, 120, 28), "반대")) { RerollVote.MyVoted = true; Net.SendRrBallot(false); Sfx.Play(() => Sfx.Click); }
            GUI.enabled = true;
        }
        GUI.Label(new Rect(0, cb.yMax + 10, Screen.width, 30), string.Format("완료 {0} / {1}  ·  동수면 호스트 표로 결정", Vote.Done, Vote.Total), metaSt);
    }

    static void DrawOwned()
    {
        if (Plugin.Owned.Count == 0) return;
        var st = new GUIStyle(GUI.skin.label) { fontSize = 12 };
        var groups = Plugin.Owned.GroupBy(c => c.Id).ToList();
        float y = Screen.height - 16 - groups.Count * 16;
        foreach (var g in groups)
        {
            var c = g.First();
            st.normal.textColor = c.Plague ? PlagueColor : (c.Curse ? CurseColor : RarityColor[(int)c.Rarity]);
            GUI.Label(new Rect(10, y, 400, 16), c.Name + (g.Count() > 1 ? string.Format(" x{0}", g.Count()) : ""), st);
            y += 16;
        }
    }
}

public static class Shop
{
    /// <summary>
    /// Every shop item with a positive price becomes a stackable supply card, capped at three
    /// copies, that gives one of that item. Existing "i_" cards are removed first so a rebuild
    /// replaces them.
    /// </summary>
    public static void BuildCards()
    {
        Plugin.All.RemoveAll(c => c.Id.StartsWith("i_"));
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null) return;
        foreach (var item in t.buyableItemsList.Where(i => i != null && i.creditsWorth > 0).OrderBy(i => i.itemName))
        {
            int w = item.creditsWorth;
            // The price picks the rarity: below 30 is 일반, below 80 is 고급, below 200 is 희귀, below
            // 400 is 서사, and anything else is 전설. A 150-credit item is therefore 희귀.
            var rar = w < 30 ? Rarity.일반 : w < 80 ? Rarity.고급 : w < 200 ? Rarity.희귀 : w < 400 ? Rarity.서사 : Rarity.전설;
            Plugin.All.Add(new Card { Id = "i_" + item.itemName, Category = "보급", Rarity = rar, Stack = true, MaxStack = 3,
                Name = "보급: " + item.itemName, Desc = string.Format("함선에 {0} 1개 지급 (가격 {1})", item.itemName, w), GiveItems = new[] { item.itemName } });
        }
    }
    public static void AddCredits(int n)
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null) return;
        // The balance is clamped at zero so a negative n cannot push credits below zero. It is
        // then sent through the terminal's server RPC together with the unchanged dropship count.
        t.groupCredits = Mathf.Max(0, t.groupCredits + n);
        t.SyncGroupCreditsServerRpc(t.groupCredits, t.numberOfItemsInDropship);
    }
    /// <summary>
    /// Looks the item up by case-insensitive name in the full item list and spawns it within a
    /// metre of the first player spawn point, parented to the ship elevator. Netcode only lets the
    /// server spawn network objects, so this call belongs on the host.
    /// </summary>
    public static void Give(string itemName)
    {
        var all = StartOfRound.Instance?.allItemsList?.itemsList;
        if (all == null) return;
        var item = all.FirstOrDefault(i => i != null && string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
        if (item == null || item.spawnPrefab == null) { Plugin.Log.LogWarning("item not found: " + itemName); return; }
        var pos = StartOfRound.Instance.playerSpawnPositions[0].position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.5f, UnityEngine.Random.Range(-1f, 1f));
        var go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, StartOfRound.Instance.elevatorTransform);
        var g = go.GetComponent<GrabbableObject>();
        if (g != null) { g.fallTime = 0; g.isInShipRoom = true; g.isInElevator = true; }
        go.GetComponent<NetworkObject>().Spawn();
    }
    public static void Grant(int n)
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t == null) return;
        // Indices are collected instead of items because orderedItemsFromTerminal holds positions
        // in buyableItemsList; entries with no price are excluded.
        var legit = Enumerable.Range(0, t.buyableItemsList.Length).Where(i => t.buyableItemsList[i].creditsWorth > 0).ToList();
        // Picks n random priced entries, and repeats are allowed. The dropship count is then set
        // to the length of the whole order list, which includes anything already ordered.
        for (int i = 0; i < n && legit.Count > 0; i++) t.orderedItemsFromTerminal.Add(legit[UnityEngine.Random.Range(0, legit.Count)]);
        t.numberOfItemsInDropship = t.orderedItemsFromTerminal.Count;
    }
}

public static class Enemies
{
    /// <summary>
    /// Names are compared case-insensitively. Enemies in this set get weight-modifier cards; any
    /// other enemy is treated as locked until its unlock card is owned.
    /// </summary>
    private static readonly HashSet<string> Vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Centipede","Bunker Spider","Hoarding bug","Flowerman","Crawler","Blob","Girl","Puffer","Nutcracker","Spring",
        "Jester","Masked","Butler","Butler Bees","Maneater","Clay Surgeon","Red Locust Bees","Docile Locust Bees",
        "Manticoil","ForestGiant","MouthDog","Earth Leviathan","RadMech","Baboon hawk","Tulip Snake","Bush Wolf","GiantKiwi","Lasso"
    };
    public static bool IsVanilla(string n) => Vanilla.Contains(n);

    /// <summary>
    /// Collects every distinct enemy type across all levels' inside, outside and daytime lists.
    /// Duplicates are removed by name, with the first occurrence kept, and the result is sorted by
    /// name so card order stays stable.
    /// </summary>
    static IEnumerable<EnemyType> AllTypes()
    {
        var levels = StartOfRound.Instance?.levels;
        if (levels == null) return Enumerable.Empty<EnemyType>();
        return levels.Where(l => l != null)
            .SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            .Select(e => e?.enemyType)
            .Where(t => t != null && !string.IsNullOrEmpty(t.enemyName))
            .GroupBy(t => t.enemyName).Select(g => g.First()).OrderBy(t => t.enemyName);
    }

    public static void BuildCards()
    {
        // drop previous enemy cards first so level changes / reconnect don't duplicate
        Plugin.All.RemoveAll(c => c.EnemyName != null);
        // Each enemy in the set yields three weight cards (−0.40, +0.50 and +2), capped at 2, 5
        // and 2 copies; every other enemy yields a single unlock card.
        foreach (var e in AllTypes())
        {
            string n = e.enemyName;
            if (IsVanilla(n))
            {
                Plugin.All.Add(new Card { Id = "e_less_" + n, Category = "몬스터", Rarity = Rarity.고급, Stack = true, MaxStack = 2,
                    Name = n + " 퇴치 계약", Desc = n + " 출현 확률 -40%", EnemyName = n, EnemyWeight = -0.40f });
                Plugin.All.Add(new Card { Id = "e_more_" + n, Category = "몬스터", Curse = true, Stack = true, MaxStack = 5,
                    Name = n + " 증식", Desc = n + " 출현 확률 +50%", EnemyName = n, EnemyWeight = 0.50f });
                Plugin.All.Add(new Card { Id = "e_nest_" + n, Category = "몬스터", Curse = true, Plague = true, Stack = true, MaxStack = 2,
                    Name = n + " 군락", Desc = n + " 출현 확률 +200%\n다음 저주 선택 면제", EnemyName = n, EnemyWeight = 2f });
            }
            else
            {
                Plugin.All.Add(new Card { Id = "e_new_" + n, Category = "몬스터", Curse = true, Plague = true, Name = n + " 출몰",
                    Desc = n + "이(가) 행성에 나타나기 시작함\n다음 저주 선택 면제", EnemyName = n, UnlockEnemy = true });
            }
        }
    }

    /// <summary>
    /// Keyed by spawn-entry instance, this stores the rarity seen the first time, so later
    /// ApplyWeights calls always scale that base instead of compounding on an already changed
    /// value.
    /// </summary>
    static readonly Dictionary<SpawnableEnemyWithRarity, int> orig = new Dictionary<SpawnableEnemyWithRarity, int>();
    public static void ApplyWeights(SelectableLevel level)
    {
        if (level == null) return;
        foreach (var e in level.Enemies.Concat(level.OutsideEnemies).Concat(level.DaytimeEnemies))
        {
            if (e?.enemyType == null) continue;
            if (!orig.TryGetValue(e, out var o)) orig[e] = o = e.rarity;
            var n = e.enemyType.enemyName;
            bool unlocked = IsVanilla(n) || Plugin.Owned.Any(c => c.UnlockEnemy && c.EnemyName == n);
            // The multiplier is 1 plus every owned weight for this name, counting duplicate
            // copies. For example, two 증식 cards and one 퇴치 계약 give 1 + 0.5 + 0.5 − 0.4 = 1.6, so a
            // base rarity of 30 becomes 48. A negative multiplier floors to 0, and a locked enemy
            // always gets 0.
            float w = 1f + Plugin.Owned.Where(c => c.EnemyName == n).Sum(c => c.EnemyWeight);
            e.rarity = unlocked ? Mathf.Max(0, Mathf.RoundToInt(o * Mathf.Max(0f, w))) : 0;
        }
    }
}
