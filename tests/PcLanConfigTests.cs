/*
 * Tests how PcLanConfig compares build cards and how it loads its fingerprint, label and family.
 * Card writes a card equal to this build's except for the fields given. Compare returns a reason
 * text, or null when nothing differs, and hands back the other build's label. Loaded loads
 * WorldHostApp again in a fresh load context and calls Load by reflection on a copied game,
 * because the PcLanConfig already loaded here keeps this build's values.
 */
using System;
using System.IO;
using PcPlatform;
using Xunit;

public class PcLanConfigTests
{
    /// <summary>
    /// Help.ThisBuild runs once, before any test in this class.
    /// </summary>
    static PcLanConfigTests() { Help.ThisBuild(); }

    // This build's card, but for what is given; part names the data part that differs.
    internal static byte[] Card(int proto = PcLanConfig.Protocol, string family = null, string release = null, string code = null, int part = -1)
    {
        // The card layout is U8 1, protocol, family, release, code, one string per data part, then
        // the label.
        var w = new LanWriter().U8(1).U8(proto).Str(family ?? PcLanConfig.Family).Str(release ?? PcLanConfig.Release).Str(code ?? PcLanConfig.Code);
        // Only the data part at index part becomes "other". The default of -1 matches no index, so
        // every part is kept.
        for (int i = 0; i < PcLanConfig.Parts.Length; i++) w.Str(i == part ? "other" : PcLanConfig.Parts[i]);
        return w.Str("their label").ToArray();
    }

    static string Why(byte[] card) { string label; return PcLanConfig.Compare(card, out label); }

    [Fact]
    public void CompareNamesTheCoarsestDifference()
    {
        // A protocol difference is reported even when the family differs too, because Compare
        // names the coarsest difference first.
        Assert.Equal("an older uDPRE", Why(Card(proto: 2, family: "lumi")));
        Assert.Equal("a newer uDPRE", Why(Card(proto: 4, family: "lumi")));
        // The family is named next, ahead of the differing release, code and part.
        Assert.Equal("a different game (Luminescent Platinum)", Why(Card(family: "lumi", release: "9", code: "x", part: 0)));
        // With the same family, a different release is reported with both releases.
        Assert.Equal("uDPRE 9 (you have dev)", Why(Card(release: "9", code: "x", part: 0)));
        // When only the code and a data part differ, the code wins.
        Assert.Equal("another game player", Why(Card(code: "x", part: 0)));
    }

    [Fact]
    public void CompareNamesEachDataPartAndTheDprTablesApartFromTheContestData()
    {
        string[] words = { "Pokemon data", "battle data", "contest data", "Underground data", "Dpr tables" };
        // Part indexes 0 to 4 map to these words in order, so the Dpr tables at index 4 are named
        // apart from the contest data at index 2.
        for (int i = 0; i < words.Length; i++) Assert.Equal("different " + words[i], Why(Card(part: i)));
    }

    [Fact]
    public void CompareCallsATruncatedCardUnreadableAndFindsNothingInThisBuildsOwn()
    {
        byte[] card = PcLanConfig.Card;
        // Cutting three bytes off the end makes the whole card unreadable rather than just losing
        // the label.
        Assert.Equal("an unreadable build", Why(card[..(card.Length - 3)]));
        string label;
        Assert.Null(PcLanConfig.Compare(card, out label));
        Assert.Equal("stand-in game", label);
    }

    // PcLanConfig loaded afresh, in a load context of its own, on that game folder.
    static Type Loaded(string game)
    {
        var asm = new Fresh().Load("WorldHostApp");
        // Dir is a static field of the fresh copy, so it is set before that copy's Load runs.
        asm.GetType("Harness.Env").GetField("Dir").SetValue(null, Path.Combine(game, "Dpr_Data"));
        Type t = asm.GetType("PcPlatform.PcLanConfig");
        t.GetMethod("Load").Invoke(null, null);
        return t;
    }

    static object Get(Type t, string name) { return t.GetProperty(name).GetValue(null); }

    [Fact]
    public void FingerprintFollowsTheDataAndAMissingFileHashesToADash()
    {
        const string battle = "Dpr_Data/StreamingAssets/AssetAssistant/Battle/battle_masterdatas";
        string edited = Help.CopyGame(), missing = Help.CopyGame();
        File.AppendAllText(Path.Combine(edited, battle), "edited");
        File.Delete(Path.Combine(missing, battle));
        // An untouched copy keeps the fingerprint, while appended bytes change it. A deleted
        // battle file shows as "-" in part 1.
        Assert.Equal(PcLanConfig.Fingerprint, Get(Loaded(Help.CopyGame()), "Fingerprint"));
        Assert.NotEqual(PcLanConfig.Fingerprint, Get(Loaded(edited), "Fingerprint"));
        Assert.Equal("-", ((string[])Loaded(missing).GetField("Parts").GetValue(null))[1]);
    }

    [Fact]
    public void LabelAndFamilyFallBack()
    {
        Assert.Equal("stand-in game", PcLanConfig.Label);
        string game = Help.CopyGame();
        string lan = Path.Combine(game, "Dpr_Data/StreamingAssets/uDPRE/lan.txt");
        // With only a fingerprint line, the label falls back to "uDPRE build" plus its first 12
        // characters, here "0123456789ab", and the family falls back to "bdsp". With only a family
        // line, the label falls back to "no uDPRE build info".
        File.WriteAllLines(lan, new[] { "fingerprint=0123456789abcdef" });
        Type t = Loaded(game);
        Assert.Equal("uDPRE build 0123456789ab", Get(t, "Label"));
        Assert.Equal("bdsp", Get(t, "Family"));
        File.WriteAllLines(lan, new[] { "family=lumi" });
        Assert.Equal("no uDPRE build info", Get(Loaded(game), "Label"));
    }
}
