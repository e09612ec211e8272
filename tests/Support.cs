using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RENLELIO.Gift;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// src/ keeps its state in statics, and Harmony patches once a process: one plug-in, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    /// <summary>What the plug-in printed while the loader loaded it.</summary>
    public static readonly string Log;

    static Game()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Chainloader.Load<Plugin>();
        Console.SetOut(console);
        Log = log.ToString();
    }

    /// <summary>A new world as the host (or as that client), started by its first frames.</summary>
    public static World Start(ulong id = 0, string save = null)
    {
        _ = Log;
        UnityEngine.Random.InitState(7);
        Plugin.SecondWindUsed = false;
        var w = new World(save ?? NewSave(), id);
        Engine.Run(0.1f);
        return w;
    }

    public static string SaveText => File.ReadAllText(GameNetworkManager.Instance.currentSaveFileName);

    public static string NewSave() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".es3");

    public static string Save(params string[] lines)
    {
        var f = NewSave();
        File.WriteAllLines(f, lines);
        return f;
    }

    /// <summary>A card with fields that no catalogue card sets, added as a caller would.</summary>
    public static Card Own(Card c)
    {
        c.Id ??= "t_" + Guid.NewGuid(); c.Name ??= c.Id; c.Special = true;
        Plugin.All.Add(c);
        Plugin.Owned.Add(c);
        return c;
    }

    public static Card Own(string id) { var c = Plugin.ById(id); Plugin.Owned.Add(c); return c; }

    public static void Send(this World w, string name, ulong from, params object[] values)
    {
        using var m = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
        foreach (var v in values)
            if (v is string s) m.WriteValueSafe(s); else if (v is int i) m.WriteValueSafe(i); else m.WriteValueSafe((bool)v);
        w.Net.CustomMessagingManager.Deliver("RENLELIO_" + name, from, m);
    }

    public static bool SentTo(this World w, string name, ulong to) =>
        w.Net.CustomMessagingManager.Sent.Any(m => m.name == "RENLELIO_" + name && m.to == to);

    /// <summary>A crew member's pick; the host's goes through its own send, as the overlay's does.</summary>
    public static void Pick(this World w, ulong id, int choice, bool done = true)
    {
        if (id == 0) Net.SendVote(choice, done); else w.Send("Vote", id, choice, done);
    }

    /// <summary>The local player clicks button n of the overlay's last pass.</summary>
    public static void Click(int n)
    {
        var r = GUI.LastPass.Where(i => i.button).ElementAt(n).rect;
        GUI.Click(r.x + r.width / 2, r.y + r.height / 2);
        Engine.Frame();
    }

    public static bool Landed(this World w) => w.Rounds.scrapCount > 0;
}
