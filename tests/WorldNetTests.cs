/*
 * Runs several WorldNet members on a shared port, each with a chosen id. The lowest id hosts, a
 * restarted member rejoins, a dedicated member takes hosting over, and the remaining members
 * choose a new host when theirs leaves. The host relays state, direct, area and all messages only
 * to the members they are for, and profile changes reach the others. Worlds of another build are
 * listed with their beacon extra until they fall silent.
 */
using System.Text;
using PcPlatform;
using Xunit;

public class WorldNetTests
{
    static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }
    static string S(WorldEvent e) { return e == null ? null : Encoding.UTF8.GetString(e.Data); }

    [Fact]
    public void TheLowerIdHostsAndTheOtherJoinsThenRestartsRejoinsAndStops()
    {
        // high is kept out of a using block so it can be disposed inside a task with a time limit.
        var high = new Member(39460, 9);
        using (var low = new Member(39460, 5))
        {
            // Id 5 is lower than 9, so low hosts.
            Assert.True(Help.Until(() => low.Net.IsHost && high.Joined));
            high.Net.Stop();
            high.Net.Start();
            Assert.True(Help.Until(() => high.Joined));
            // a stop that hangs fails here rather than hanging the run
            Assert.True(System.Threading.Tasks.Task.Run(high.Dispose).Wait(5000));
        }
    }

    [Fact]
    public void ADedicatedHostTakesTheWorldOver()
    {
        using (var a = new Member(39470, 5))
        using (var b = new Member(39470, 9))
        {
            Assert.True(Help.Until(() => a.Net.IsHost && b.Joined));
            // The dedicated member, id 77, becomes host despite its higher id, given up to 20 s.
            using (var d = new Member(39470, 77, "test", true))
                Assert.True(Help.Until(() => d.Net.IsHost && a.Joined && b.Joined && d.Net.Players == 3, 20000));
        }
    }

    [Fact]
    public void MembersWhoseHostGoesAwayFindOrHostAWorldAgain()
    {
        using (var b = new Member(39480, 9))
        using (var c = new Member(39480, 13))
        {
            using (var a = new Member(39480, 5))
                Assert.True(Help.Until(() => a.Net.IsHost && b.Joined && c.Joined));
            // After a, id 5, leaves, b, id 9, is the lowest left and hosts, with c joining it.
            Assert.True(Help.Until(() => b.Net.IsHost && c.Joined));
        }
    }

    [Fact]
    public void TheHostRelaysEachMessageToWhomItIsFor()
    {
        using (var a = new Member(39490, 5))
        using (var b = new Member(39490, 9))
        using (var c = new Member(39490, 13))
        {
            Assert.True(Help.Until(() => a.Net.IsHost && b.Joined && c.Joined));
            a.Net.SendState(1, B("a"));
            c.Net.SendState(2, B("c"));
            // a has set area 1 and c area 2. The pause lets both settle at the host before b
            // sends.
            System.Threading.Thread.Sleep(300);
            b.Net.SendState(1, B("b1"));
            b.Net.SendState(2, B("b2"));
            // Direct messages go by id, so 5 is a and 13 is c.
            b.Net.SendDirect(5, B("to a"));
            b.Net.SendDirect(13, B("to c"));
            b.Net.SendArea(1, B("area 1"));
            b.Net.SendArea(2, B("area 2"));
            // to all, and so after everything b sent before it
            b.Net.SendAll(B("all"));
            Assert.Equal("all", S(a.Next(LanFrame.All)));
            Assert.Equal("all", S(c.Next(LanFrame.All)));

            // a, the host, in area 1: b's state there, then the move away from it
            Assert.Equal("b1", S(a.Next(LanFrame.State, e => e.Id == 9)));
            // The second state event from b carries area 2, b's move out of a's area.
            Assert.Equal(2, a.Next(LanFrame.State, e => e.Id == 9).Area);
            Assert.Equal("to a", S(a.Next(LanFrame.Direct)));
            // The 0 makes Next check without waiting, so null shows that only one direct message
            // reached a.
            Assert.Null(a.Next(LanFrame.Direct, null, 0));
            Assert.Equal("area 1", S(a.Next(LanFrame.Area)));
            Assert.Null(a.Next(LanFrame.Area, null, 0));
            // c, a member in area 2: only what is for area 2
            Assert.Equal("b2", S(c.Next(LanFrame.State, e => e.Id == 9)));
            // c gets only b's area-2 state and never "b1".
            Assert.Null(c.Next(LanFrame.State, e => e.Id == 9, 0));
            Assert.Equal("to c", S(c.Next(LanFrame.Direct)));
            Assert.Null(c.Next(LanFrame.Direct, null, 0));
            Assert.Equal("area 2", S(c.Next(LanFrame.Area)));

            c.Net.SetProfile(B("new face"));
            // Both other members receive c's new profile under id 13.
            Assert.NotNull(a.Next(LanFrame.Profile, e => e.Id == 13 && S(e) == "new face"));
            Assert.NotNull(b.Next(LanFrame.Profile, e => e.Id == 13 && S(e) == "new face"));
            // nothing of b's own came back to it
            Assert.Null(b.Next(LanFrame.Direct, null, 0));
            Assert.Null(b.Next(LanFrame.All, null, 0));
        }
    }

    [Fact]
    public void OtherWorldsAreHeardWithTheirBuildCardAndForgottenOnceSilent()
    {
        using (var ours = new Member(39500, 5))
        {
            // A different tag puts theirs in a separate world. It is disposed by hand below to
            // test forgetting.
            var theirs = new Member(39500, 7, "another build");
            // The beacon extra is a blob holding a card with release 9, followed by a U8 0. ours
            // reads the blob back from Extra and compares it.
            theirs.Net.BeaconExtra = new LanWriter().Blob(PcLanConfigTests.Card(release: "9")).U8(0).ToArray();
            OtherWorld w = null;
            Assert.True(Help.Until(() => (w = ours.Net.OtherWorlds().Find(o => o.HostId == 7)) != null));
            string label;
            Assert.Equal("uDPRE 9 (you have dev)", PcLanConfig.Compare(new LanReader(w.Extra, 0, w.Extra.Length).Blob(), out label));
            theirs.Dispose();
            // Once theirs is gone, its world leaves the list within 15 s.
            Assert.True(Help.Until(() => ours.Net.OtherWorlds().Count == 0, 15000));
        }
    }
}
