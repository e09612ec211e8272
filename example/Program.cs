/*
 * The start: does the host's part and no more. Loads the plug-in as the loader does, builds the
 * stand-in world (the save file name may be given as the one argument), runs frames, then reads one
 * command a line from standard input, runs a few frames after each and prints what changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLevelLoader;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;

Chainloader.Load<Plugin>();
var w = new World(args.Length > 0 ? args[0] : "LCSaveFile1");
Engine.Run(0.2f);
int sent = 0;

static string Str(float f) => f.ToString("0.###");

Dictionary<string, string> Status()
{
    var s = new Dictionary<string, string>();
    var cards = Plugin.All.Where(c => !c.Special || c.Moon != null).ToList();
    s["catalogue"] = string.Format("boons {0}, curses {1}, moons {2}, supplies {3} (enemy cards {4})",
        cards.Count(c => !c.Curse && c.Moon == null && !c.Id.StartsWith("i_")), cards.Count(c => c.Curse),
        cards.Count(c => c.Moon != null), cards.Count(c => c.Id.StartsWith("i_")), cards.Count(c => c.EnemyName != null));
    s["credits"] = w.Terminal.groupCredits.ToString();
    s["quota"] = $"{w.Time.quotaFulfilled}/{w.Time.profitQuota}, days left {w.Time.daysUntilDeadline}, met {w.Time.timesFulfilledQuota}";
    s["rerolls"] = Plugin.Rerolls.ToString();
    s["owned"] = string.Join(", ", Plugin.Owned.GroupBy(c => c.Id).Select(g => g.First().Name + (g.Count() > 1 ? " x" + g.Count() : "")));
    foreach (var m in PatchedContent.ExtendedLevels)
        s["moon " + m.NumberlessPlanetName] = (m.IsRouteHidden ? "hidden" : "shown") + ", " + (m.IsRouteLocked ? "locked" : "open");
    s["ship items"] = string.Join(", ", Engine.FindAll<GrabbableObject>().Where(g => g.isInShipRoom).GroupBy(g => g.name).Select(g => g.Key + " x" + g.Count()));
    s["dropship"] = w.Terminal.numberOfItemsInDropship.ToString();
    s["buying rate"] = Str(w.Round.companyBuyingRate);
    var p = w.Local;
    s["player"] = $"health {p.health}, speed {Str(p.movementSpeed)}, jump {Str(p.jumpForce)}, climb {Str(p.climbSpeed)}, stamina {Str(p.sprintMeter)}";
    s["scrap"] = $"{w.Rounds.scrapCount} pieces worth {w.Rounds.scrapValue}";
    s["power limits"] = $"inside {Str(w.Rounds.currentMaxInsidePower)}, outside {Str(w.Rounds.currentMaxOutsidePower)}";
    foreach (var l in w.Round.levels)
    {
        var spawns = l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies).ToList();
        if (spawns.Count > 0) s["spawn weights " + l.sceneName] = string.Join(", ", spawns.Select(e => e.enemyType.enemyName + " " + e.rarity));
        s["weather " + l.sceneName] = l.currentWeather.ToString();
    }
    s["lights"] = (w.Rounds.lightsOn ? "on" : "off") + (w.Rounds.powerOffPermanently ? ", power off for good" : "") + (w.Breaker.isPowerOn ? "" : ", breaker off");
    s["day speed"] = Str(w.Time.globalTimeSpeedMultiplier);
    s["map camera"] = w.Round.mapScreen.cam.enabled ? "on" : "off";
    s["vote"] = Vote.Offer == null ? "none" : Vote.Page + ": " + string.Join(" | ", Vote.Offer.Select(c => c.Name));
    return s;
}

List<GuiItem> Buttons() => GUI.LastPass.Where(i => i.button).ToList();

void Screen()
{
    var buttons = Buttons();
    bool In(GuiItem b, GuiItem l) => b.rect.Contains(l.rect.x + l.rect.width / 2, l.rect.y + l.rect.height / 2);
    foreach (var l in GUI.LastPass.Where(i => !i.button && !buttons.Any(b => In(b, i))))
        Console.WriteLine(l.text);
    for (int i = 0; i < buttons.Count; i++)
    {
        var b = buttons[i];
        var inside = GUI.LastPass.Where(l => !l.button && In(b, l)).Select(l => l.text.Replace("\n", " / "));
        Console.WriteLine($"[{i}]{(b.enabled ? "" : " (disabled)")} {b.text} {string.Join(" | ", inside)}".TrimEnd());
    }
}

FastBufferWriter Message(Action<FastBufferWriter> write)
{
    var m = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
    write(m);
    return m;
}

void Type(string text)
{
    var t = w.Terminal;
    t.screenText.text += "\n\n> " + text;
    t.textAdded = text.Length;
    var node = t.ParsePlayerSentence();
    if (node != null) t.LoadNewNode(node);
    Console.WriteLine("node: " + (node?.displayText ?? "none"));
    Console.WriteLine("screen: " + t.screenText.text.Trim().Replace("\n", " / "));
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    var before = Status();
    Console.WriteLine("> " + line.Trim());
    switch (a[0])
    {
        case "status":
            foreach (var kv in before) Console.WriteLine($"{kv.Key}: {kv.Value}");
            continue;
        case "screen": Screen(); continue;
        case "lever": w.Round.StartGame(); break;
        case "click":
            var buttons = Buttons();
            int n = int.Parse(a[1]);
            if (n >= buttons.Count) { Console.WriteLine("no such button"); continue; }
            var b = buttons[n].rect;
            GUI.Click(b.x + b.width / 2, b.y + b.height / 2);
            break;
        case "wait": Engine.Run(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture)); break;
        case "join": w.Join(ulong.Parse(a[1]), string.Join(" ", a.Skip(2))); break;
        case "leave": w.Leave(ulong.Parse(a[1])); break;
        case "vote":
            w.Net.CustomMessagingManager.Deliver("RENLELIO_Vote", ulong.Parse(a[1]),
                Message(m => { m.WriteValueSafe(int.Parse(a[2])); m.WriteValueSafe(a.Length > 3 && a[3] == "done"); }));
            break;
        case "ballot":
            w.Net.CustomMessagingManager.Deliver("RENLELIO_RrBallot", ulong.Parse(a[1]), Message(m => m.WriteValueSafe(a[2] == "yes")));
            break;
        case "orbit": w.Round.SetShipReadyToLand(); break;
        case "quota": w.Time.SetNewProfitQuota(); break;
        case "fire": w.Round.FirePlayersAfterDeadlineClientRpc(new int[4], false); break;
        case "hurt": w.Local.DamagePlayer(int.Parse(a[1]), true, true, a.Length > 2 && a[2] == "fall" ? CauseOfDeath.Gravity : CauseOfDeath.Unknown); break;
        case "type": Type(string.Join(" ", a.Skip(1))); break;
        case "buy":
            w.Terminal.LoadNewNodeIfAffordable(new TerminalNode { buyItemIndex = int.Parse(a[1]) });
            Console.WriteLine("screen: " + w.Terminal.screenText.text.Trim().Replace("\n", " / "));
            break;
        case "quit": UnityEngine.Object.Destroy(w.Round.gameObject); return;
        default: Console.WriteLine("unknown command"); continue;
    }
    Engine.Run(0.2f);
    foreach (var m in w.Net.CustomMessagingManager.Sent.Skip(sent)) Console.WriteLine($"[net] -> {m.to} {m.name}");
    sent = w.Net.CustomMessagingManager.Sent.Count;
    foreach (var kv in Status().Where(kv => !before.TryGetValue(kv.Key, out var v) || v != kv.Value))
        Console.WriteLine($"  {kv.Key}: {kv.Value}");
}
