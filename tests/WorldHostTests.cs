/*
 * Runs the world host program through Run.Host and waits for lines of its output. Checks hosting
 * and the logging of a player's join and leave, the message and exit code 1 for a folder without a
 * converted game, the firewall answer, and that command-line peers replace those in the settings
 * while the file's LAN port stays.
 */
using System.IO;
using PcPlatform;
using Xunit;

public class WorldHostTests
{
    [Fact]
    public void HostsTheWorldAndLogsPlayersJoiningAndLeaving()
    {
        using (var host = Run.Host("--game", Help.Game, "--port", "39410"))
        {
            Assert.NotNull(host.Line("WORLD: hosting the world on port 39410"));
            // The client's tag carries the build that the host printed, so the client is accepted
            // into this world.
            string build = host.Line("game build ").Split("game build ")[1].Split(' ')[0];
            var client = new WorldNet(39410, null, null, "bdsp-world/7/" + build, 5, null);
            client.SetProfile(new LanWriter().U8(0).Str("Lucas").ToArray());
            client.Start();
            Assert.NotNull(host.Line("Lucas joined (1 in the world)"));
            client.Stop();
            Assert.NotNull(host.Line("Lucas left (0 in the world)"));
        }
    }

    [Fact]
    public void WithoutAConvertedGameItSaysSoAndExitsOne()
    {
        string empty = Directory.CreateTempSubdirectory().FullName;
        using (var host = Run.Host("--game", empty))
        {
            Assert.NotNull(host.Line("No converted game in " + empty));
            // The program waits for a line on standard input before exiting, so a blank line lets
            // it finish.
            host.Input.WriteLine();
            Assert.Equal(1, host.Exit());
        }
    }

    [Fact]
    public void FirewallCannotTellHere()
    {
        using (var host = Run.Host("--firewall"))
        {
            Assert.NotNull(host.Line("Windows Firewall: cannot tell"));
            Assert.Equal(0, host.Exit());
        }
    }

    [Fact]
    public void CommandLineWinsOverPcSettingsAndFileLinesStay()
    {
        string game = Help.CopyGame("lan_peers=127.0.0.2", "lan_port=39500");
        using (var host = Run.Host("--game", game, "--port", "39420", "--peers", "127.0.0.3"))
            Assert.NotNull(host.Line("LAN: on, port 39500, peers 127.0.0.3, build"));
    }
}
