/*
 * Checks the terminal patches: typed Korean words are rewritten to the English command before
 * parsing, and store purchases are refused with a lock message while other nodes still load.
 */
using RENLELIO.Gift;
using Xunit;

public class TerminalTests
{
    static TerminalNode Type(Terminal t, string text)
    {
        // Mimics typing: the word goes after a prompt, and textAdded tells the parser how many
        // trailing characters to read.
        t.screenText.text += "\n> " + text;
        t.textAdded = text.Length;
        return t.ParsePlayerSentence();
    }

    [Fact]
    public void KoreanWordsBecomeTheEnglishCommands()
    {
        using var w = Game.Start();
        var t = w.Terminal;
        Assert.Equal("moons", Type(t, "달").displayText);
        // The rewrite sets textAdded to 5, the length of "moons", and replaces the typed word on
        // screen.
        Assert.Equal(5, t.textAdded);
        Assert.EndsWith("> moons", t.screenText.text);
        Assert.Equal("store", Type(t, "상점").displayText);
        Assert.Equal("view monitor", Type(t, "모니터").displayText);
        // Unknown words and empty input parse to nothing and stay as typed.
        Assert.Null(Type(t, "아무말"));
        Assert.EndsWith("> 아무말", t.screenText.text);
        Assert.Null(Type(t, ""));
    }

    [Fact]
    public void TheStoreLockShowsItsMessageInsteadOfBuying()
    {
        using var w = Game.Start();
        var t = w.Terminal;
        t.LoadNewNodeIfAffordable(new TerminalNode { buyItemIndex = 0 });
        Assert.StartsWith("회사 상점이 봉쇄되었습니다.", t.screenText.text);
        t.LoadNewNodeIfAffordable(new TerminalNode { buyVehicleIndex = 0 });
        Assert.Equal((Terminal.StartCredits, 0, 0), (t.groupCredits, t.numberOfItemsInDropship, t.orderedItemsFromTerminal.Count));
        t.LoadNewNodeIfAffordable(new TerminalNode { displayText = "moons", clearPreviousText = true });
        Assert.Equal("moons", t.screenText.text);
    }
}
