/*
 * Plays PcPia's session flows on copied game folders, each test on its own lan_port so sessions
 * from different tests never meet. The flows are create, browse, join, data both ways and leave;
 * refused joins; browse filters; join-random; failures without LAN; open, close, update and kick;
 * station queries and send limits; a lost host; and joining through the world link alone. The
 * first test runs the example Game.dll as a real host process and reads its output.
 */
using System.IO;
using PcPlatform;
using Xunit;

// PcPia as the game calls it, one side per load context (Side); these run one after another.
public class SessionTests
{
    /// <summary>
    /// The dispatch error a joiner sees after being kicked or after its host vanishes.
    /// </summary>
    const uint ConnectionLost = 35960;

    [Fact]
    public void SessionIsCreatedBrowsedJoinedCarriesDataBothWaysAndIsLeft()
    {
        string game = Help.CopyGame("lan_port=39600");
        // Game.dll is expected beside the test assembly and is started in host mode.
        string example = Path.Combine(Path.GetDirectoryName(typeof(SessionTests).Assembly.Location), "Game.dll");
        using (var host = new Run(example, "host", "--game", game, "--name", "Dawn"))
        {
            Assert.NotNull(host.Line("hosting: 0"));
            using (dynamic joiner = Side.New(game, "Barry"))
            {
                // Browse answers as participants/maximum plus open or closed. Here it is 1/4
                // because the example creates room for four.
                Assert.Equal("1/4 open", joiner.Browse());
                Assert.Equal(0u, joiner.Join(""));
                Assert.NotNull(host.Line("station 1 joined"));
                Assert.Equal(0u, joiner.Send("hello"));
                Assert.Equal("reply: hello", joiner.Receive());
            }
            // Disposing the joiner is enough for the host to print that station 1 left.
            Assert.NotNull(host.Line("station 1 left"));
        }
    }

    [Fact]
    public void HostRefusesWrongPasswordClosedFullAndAnotherBuild()
    {
        string game = Help.CopyGame("lan_port=39610");
        string other = Help.CopyGame("lan_port=39620");
        // Appending to a data file changes that copy's fingerprint, making it another build.
        File.AppendAllText(Path.Combine(other, "Dpr_Data/StreamingAssets/AssetAssistant/Pml/personal_masterdatas"), "edited");
        using (dynamic host = Side.New(game, "Dawn"))
        using (dynamic first = Side.New(game, "Barry"))
        using (dynamic second = Side.New(game, "Lucas"))
        using (dynamic otherHost = Side.New(other, "Cyrus"))
        {
            // Create takes the password, the maximum participants and whether the session is open.
            Assert.Equal(0u, host.Create("pw", 2, true));
            Assert.Equal("1/2 open", first.Browse());
            Assert.Equal("1/2 open", second.Browse());
            Assert.Equal(27729u, first.Join("nope"));      // wrong password
            host.Open(false);
            Assert.Equal(27731u, first.Join("pw"));        // closed
            host.Open(true);
            Assert.Equal(0u, first.Join("pw"));
            // The host and first already fill the two places, so second is refused as full.
            Assert.Equal(27724u, second.Join("pw"));       // full
            Assert.Equal(0u, otherHost.Create("pw", 2, true));
            // Second, which browsed on 39610, is pointed at port 39620 so its join reaches the
            // other build's host.
            second.Redirect(39620);
            Assert.Equal(26680u, second.Join("pw"));       // another build
        }
    }

    [Fact]
    public void BrowseFiltersAndOtherBuildsAreNotListed()
    {
        string game = Help.CopyGame("lan_port=39690");
        // Both builds share one port here, yet only this build's session is listed.
        string other = Help.CopyGame("lan_port=39690");
        File.AppendAllText(Path.Combine(other, "Dpr_Data/StreamingAssets/AssetAssistant/Pml/personal_masterdatas"), "edited");
        using (dynamic host = Side.New(game, "Dawn"))
        using (dynamic otherHost = Side.New(other, "Cyrus"))
        using (dynamic joiner = Side.New(game, "Barry"))
        {
            Assert.Equal(0u, host.Create("pw", 4, false));
            Assert.Equal(0u, otherHost.Create(null, 4, true));
            Assert.Equal("1/4 closed", joiner.Browse());
            Assert.Equal(1u, joiner.Browsed);
            // Each of these single-bit masks filters out the one listed session, so every browse
            // gives null.
            foreach (uint mask in new uint[] { 2, 4, 16, 4096 }) Assert.Null(joiner.Browse(mask));
        }
    }

    [Fact]
    public void JoinRandomCreatesWhenAloneJoinsAnOpenSessionAndItOrABrowseEndsWhenTheNetworkIsFinalized()
    {
        string game = Help.CopyGame("lan_port=39640");
        using (dynamic a = Side.New(game, "Dawn"))
        using (dynamic b = Side.New(game, "Barry"))
        using (dynamic c = Side.New(game, "Lucas"))
        {
            // Alone, a's JoinRandom creates a session and hosts it. b's then joins that one.
            Assert.Equal(0u, a.JoinRandom());
            Assert.True(a.IsHost);
            Assert.Equal(0u, b.JoinRandom());
            Assert.False(b.IsHost);
            Assert.True(a.Saw("join 1"));
            // Each of c's two calls, the join-random and the browse, answers 50182 and then 0 once
            // the network is finalized.
            Assert.Equal("50182, then 0; 50182, then 0", c.CutShort());
        }
    }

    [Fact]
    public void StandAloneInternetTypeOrLanOffFailsHigherStatesAndASecondInitializeSaysSo()
    {
        // This test uses the test process's own PcPia, with the Internet network type.
        var internet = new PiaPlugin.InitializeFrameworkSettingNative { networkType = (int)PiaPlugin.NetworkType.Internet };
        Assert.Equal(0u, (uint)PcPia.InitializeFramework(internet).resultValue);
        // The request itself succeeds, but it completes at once with
        // ResultNetworkConnectionIsLost.
        Assert.Equal(0u, (uint)PcPia.ChangeStateAsync(PiaPlugin.State.NetworkStartedUp).resultValue);
        var state = PcPia.GetAsyncProcessState(PiaPlugin.AsyncProcessId.ChangeState);
        Assert.True(state.isCompleted);
        Assert.Equal(PcPia.ResultNetworkConnectionIsLost, (uint)state.result.resultValue);
        Assert.Equal(PcPia.ResultAlreadyInitialized, (uint)PcPia.InitializeFramework(internet).resultValue);
        // A game whose settings say lan=0 reports ResultWifiOff from its state change.
        using (dynamic off = Side.New(Help.CopyGame("lan=0"), "Dawn"))
            Assert.Equal(PcPia.ResultWifiOff, off.Changed);
    }

    [Fact]
    public void HostOpensClosesUpdatesAndKicksAndTheJoinerSeesEach()
    {
        string game = Help.CopyGame("lan_port=39650");
        using (dynamic host = Side.New(game, "Dawn"))
        using (dynamic joiner = Side.New(game, "Barry"))
        {
            Assert.Equal(0u, host.Create(null, 4, true));
            Assert.Equal(0u, host.Open(false));
            Assert.Equal("1/4 closed", joiner.Browse());
            // Update lowers the maximum to 3, so the browse after reopening shows 1/3.
            Assert.Equal(0u, host.Update(3));
            Assert.Equal(0u, host.Open(true));
            Assert.Equal("1/3 open", joiner.Browse());
            Assert.Equal(0u, joiner.Join(null));
            // Kicking station 1 gives the host a leave event and the joiner ConnectionLost.
            Assert.Equal(0u, host.Kick(1));
            Assert.True(host.Saw("leave 1"));
            Assert.Equal(ConnectionLost, joiner.DispatchError());
        }
    }

    [Fact]
    public void SessionInformationDataLimitsAndStationQueries()
    {
        string game = Help.CopyGame("lan_port=39680");
        using (dynamic host = Side.New(game, "Dawn"))
        using (dynamic joiner = Side.New(game, "Barry"))
        {
            Assert.Equal(0u, host.Create(null, 4, true));
            Assert.NotNull(joiner.Browse());
            Assert.Equal(0u, joiner.Join(null));
            Assert.True(host.Saw("join 1"));
            // Info lists station count, player names, id count, own station and host station,
            // whether this side hosts, and the open flag.
            Assert.Equal("2 stations, Dawn Barry, 2 ids, me 0 of host 0, host True, open 1", host.Info());
            Assert.Equal("2 stations, Dawn Barry, 2 ids, me 1 of host 0, host False, open 1", joiner.Info());
            Assert.True(Help.Until(() => joiner.Rtt > 0 && host.Rtt > 0));
            // 1025 bytes are rejected and 1024 accepted. Before the accepted send, the host's
            // ReadyReceive is 11273, and it turns to 0 once the packet is waiting.
            Assert.Equal(PcPia.ResultInvalidArgument, joiner.Send(new string('x', 1025)));
            Assert.Equal(11273u, host.ReadyReceive);
            Assert.Equal(0u, joiner.Send(new string('x', 1024)));
            Assert.True(Help.Until(() => host.ReadyReceive == 0u));
        }
    }

    [Fact]
    public void LostHostReachesCheckDispatchErrorAndHandleErrorLowersTheState()
    {
        string game = Help.CopyGame("lan_port=39660");
        using (dynamic host = Side.New(game, "Dawn"))
        using (dynamic joiner = Side.New(game, "Barry"))
        {
            Assert.Equal(0u, host.Create(null, 4, true));
            Assert.NotNull(joiner.Browse());
            Assert.Equal(0u, joiner.Join(null));
            Assert.Equal((int)PiaPlugin.State.SessionJoined, joiner.State);
            // After the host vanishes, HandleError returns 0, drops the state below SessionJoined
            // and clears the dispatch error.
            host.Vanish();
            Assert.Equal(ConnectionLost, joiner.DispatchError());
            Assert.Equal(0u, joiner.HandleError());
            Assert.True(joiner.State < (int)PiaPlugin.State.SessionJoined);
            Assert.Equal(0u, joiner.DispatchError());
        }
    }

    [Fact]
    public void JoinsThroughTheWorldLinkWithDirectLanOff()
    {
        string game = Help.CopyGame("lan_port=39670");
        // Only the joiner's copy has lan_direct=0. Both sides share world port 39450, so browse,
        // join and data all pass through the world link.
        string indirect = Help.CopyGame("lan_port=39670", "lan_direct=0");
        using (dynamic host = Side.New(game, "Dawn", 39450))
        using (dynamic joiner = Side.New(indirect, "Barry", 39450))
        {
            Assert.True(Help.Until(() => host.JoinedWorld || joiner.JoinedWorld));
            Assert.Equal(0u, host.Create(null, 4, true));
            Assert.Equal("1/4 open", joiner.Browse());
            Assert.Equal(0u, joiner.Join(null));
            Assert.Equal(0u, joiner.Send("through"));
            Assert.Equal("through", host.Receive());
        }
    }
}
