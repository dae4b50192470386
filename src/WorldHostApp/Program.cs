/*
 * Runs a standalone world host, or with --firewall only reports what Windows Firewall does to a
 * program. Main checks the game folder, applies the command-line LAN options, resolves peer
 * addresses and starts WorldNet. It then polls WorldNet every 200 ms to log joins, leaves and a
 * periodic player count until Ctrl+C sets the quit flag. Firewall reads the firewall policy
 * through late-bound COM calls and reduces the inbound rules for one program to a single verdict.
 */
using PcPlatform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace WorldHostApp
{
    public static class Firewall
    {
        // What a rule's Profiles bitmask means (Windows' own numbers).
        private const int Domain = 0x1, Private = 0x2, Public = 0x4;

        /// <summary>
        /// Reads a property by name through late binding, because the firewall objects are only
        /// reachable as untyped COM objects.
        /// </summary>
        private static object Get(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }

        /// <summary>
        /// Rule paths may hold variables such as %ProgramFiles% and differ in case, so both sides
        /// are expanded, made absolute, stripped of a trailing backslash and lowercased before they
        /// are compared.
        /// </summary>
        private static string Norm(string p) { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p)).TrimEnd('\\').ToLowerInvariant(); }

        /// <summary>
        /// For example, 6 gives "private and public" and 0 gives "no".
        /// </summary>
        private static string Kinds(int k)
        {
            var parts = new List<string>();
            if ((k & Domain) != 0) parts.Add("work (domain)");
            if ((k & Private) != 0) parts.Add("private");
            if ((k & Public) != 0) parts.Add("public");
            return parts.Count == 0 ? "no" : string.Join(" and ", parts.ToArray());
        }

        // Is `exe` treated as trusted by Windows Firewall? Returns "allowed",
        // "partial", "blocked", "none", or null when we cannot tell. `kinds` is the
        // set of network kinds the block or gap applies to.
        public static string Status(string exe, out int kinds)
        {
            kinds = 0;
            try
            {
                // The ProgID is absent where there is no Windows Firewall, and that gives the
                // "cannot tell" result.
                var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2"); if (t == null) return null;
                object p = Activator.CreateInstance(t);
                int current = Convert.ToInt32(Get(p, "CurrentProfileTypes"));
                // Private and public are always required, and domain only while a domain network
                // is active: a CurrentProfileTypes of 1 needs 7, while 2 needs 6.
                int needed = Private | Public | (current & Domain);
                int allow = 0, block = 0;
                string want = Norm(exe);
                foreach (var r in ((System.Collections.IEnumerable)Get(p, "Rules")))
                {
                    // A rule whose properties cannot be read is skipped instead of ending the
                    // whole check.
                    try
                    {
                        if (Convert.ToInt32(Get(r, "Direction")) != 1 /* NET_FW_RULE_DIR_IN */ || !Convert.ToBoolean(Get(r, "Enabled"))) continue;
                        string app = Get(r, "ApplicationName") as string;
                        if (string.IsNullOrEmpty(app) || Norm(app) != want) continue;
                        int action = Convert.ToInt32(Get(r, "Action"));
                        int prof = Convert.ToInt32(Get(r, "Profiles"));
                        // Allow and block profiles are collected separately across every matching
                        // inbound enabled rule; any other action is ignored.
                        if (action == 0 /* NET_FW_ACTION_BLOCK */) block |= prof; else if (action == 1 /* NET_FW_ACTION_ALLOW */) allow |= prof;
                    }
                    catch (Exception) { }
                }
                // A block outranks any allow: with block=4, allow=7 and needed=6, the result is
                // "blocked" on public.
                if ((block & needed) != 0) { kinds = block & needed; return "blocked"; }
                if ((allow & needed) == needed) return "allowed";
                // With allow=2 and needed=6, kinds becomes 4 and the result is "partial". An allow
                // that covers only domain (allow=1, needed=6) is also "partial", with kinds 6.
                kinds = needed & ~allow;
                return allow == 0 ? "none" : "partial";
            }
            catch (Exception) { return null; }
        }

        public static List<string> Report(string exe)
        {
            int kinds;
            var state = Status(exe, out kinds);
            var msgs = new List<string>();
            if (state == "allowed") msgs.Add("Windows Firewall: this world host is allowed on every network.");
            else if (state == "blocked") { msgs.Add("WINDOWS FIREWALL BLOCKS THIS WORLD HOST on " + Kinds(kinds) + " networks: nobody reaches it there - not from the internet (a forwarded port included), not from a VPN or network Windows calls " + Kinds(kinds) + "."); msgs.Add("Fix: in the uDPRE folder run  uDPRE.exe lan firewall  (or uDPRE > LAN play... > Allow LAN play...), answer Windows' administrator prompt, then start the world host again."); }
            else if (state == "partial") { msgs.Add("Windows Firewall lets this world host through, but not on " + Kinds(kinds) + " networks: players coming in through such a network (the internet, if this PC's network is " + Kinds(kinds) + ") cannot reach it."); msgs.Add("Fix: in the uDPRE folder run  uDPRE.exe lan firewall  (or uDPRE > LAN play... > Allow LAN play...), answer Windows' administrator prompt, then start the world host again."); }
            else if (state == "none") msgs.Add("Windows Firewall has no rule for this world host yet. If Windows asks now, tick BOTH Private and Public networks - or close this, run  uDPRE.exe lan firewall  in the uDPRE folder, and start it again.");
            // A null status gives an empty list, which callers treat as "cannot tell".
            return msgs;
        }
    }

    // A dedicated world host: keeps a LAN world alive with nobody playing the game.
    // A player with the same game data types this world's address (friends' addresses
    // need the ip:port form when the host is somewhere else) in "LAN play...", and joins.
    public static class Program
    {
        /// <summary>
        /// It is set from the Ctrl+C handler on another thread, so volatile makes the main loop see
        /// the change.
        /// </summary>
        private static volatile bool quit;

        /// <summary>
        /// Only the first occurrence counts, and a key given as the last argument has no value, so
        /// the default is returned.
        /// </summary>
        private static string Arg(string[] a, string key, string def)
        {
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == key) return a[i + 1];
            return def;
        }

        public static int Main(string[] args)
        {
            // Our own file, whatever it is called: the firewall report asks about this path.
            string own = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            string host = Path.GetDirectoryName(own);

            // --firewall [exe]: prints what Windows Firewall thinks of that program (or of this one) and exits.
            int fwOpt = Array.IndexOf(args, "--firewall");
            if (fwOpt >= 0)
            {
                // The next argument is the program to check unless it is missing or is itself an
                // option; otherwise this program is checked.
                string exe = fwOpt + 1 < args.Length && !args[fwOpt + 1].StartsWith("--") ? Path.GetFullPath(args[fwOpt + 1]) : own;
                var report = Firewall.Report(exe);
                Console.WriteLine(exe);
                foreach (string m in report) Console.WriteLine(m);
                if (report.Count == 0) Console.WriteLine("Windows Firewall: cannot tell (no Windows Firewall here, or Windows did not answer).");
                return 0;
            }
            // Without --game, the folder holding this program is taken as the game folder.
            string game = Path.GetFullPath(Arg(args, "--game", host));
            string data = Path.Combine(game, "Dpr_Data");

            Harness.Env.Open(Path.Combine(host, "world_host.log"));
            Console.Title = "uDPRE World Host";

            // The program waits for Enter so that a double-clicked console window stays open long
            // enough to read the message, then exits with code 1.
            if (!Directory.Exists(Path.Combine(data, "StreamingAssets"))) { Harness.Env.Log("No converted game in " + game + " - put this program in your uDPRE folder (next to Dpr.exe), or start it with --game <uDPRE folder>."); Harness.Env.Log("Press Enter to close."); Console.ReadLine(); return 1; }
            // This must happen before anything first touches UnityEngine.Application, whose paths
            // copy Env.Dir only once.
            Harness.Env.Dir = data;

            // Anything non-numeric or outside 1..65527 falls back to 39310; the upper bound keeps
            // the eight-port block port..port+7 at or below 65534.
            int port; if (!int.TryParse(Arg(args, "--port", "39310"), out port) || port <= 0 || port >= 65528) port = 39310;
            string bind = Arg(args, "--bind", null), peersArg = Arg(args, "--peers", null);
            // Only the options actually given go into Env.Ini, so a missing option leaves any
            // existing entry unchanged.
            if (bind != null) Harness.Env.Ini["lan_bind"] = bind;
            if (peersArg != null) Harness.Env.Ini["lan_peers"] = peersArg;
            PcLanConfig.Load();

            // Friends sitting elsewhere on the net: their addresses, resolved once.
            var peers = new List<IPAddress>();
            foreach (string s in PcLanConfig.Peers)
                try
                {
                    IPAddress a;
                    // A literal IP is used as it is; a name takes only its first IPv4 address, and
                    // a failed lookup is logged and skipped so startup goes on.
                    if (IPAddress.TryParse(s, out a)) peers.Add(a);
                    else foreach (var h in Dns.GetHostAddresses(s)) { if (h.AddressFamily == AddressFamily.InterNetwork) { peers.Add(h); break; } }
                }
                catch (Exception e) { Harness.Env.Log("peer " + s + ": " + e.Message); }
            Harness.Env.Log("uDPRE World Host - game build " + PcLanConfig.Fingerprint + " (" + PcLanConfig.FamilyName(PcLanConfig.Family) + ", uDPRE " + PcLanConfig.Release + "; mods here: " + PcLanConfig.Label + ")");
            Harness.Env.Log("Players of this game (same game data and uDPRE version - cosmetic mods may differ) join this world automatically. Ctrl+C or close the window to stop.");
            // With the default port, this asks for 39310-39317 to be forwarded.
            Harness.Env.Log("Over the internet: forward UDP and TCP " + port + "-" + (port + 8 - 1) + " on the router to this PC (the same numbers outside and inside); the players add this PC's public address under Friends' addresses.");
            // An empty report logs nothing here, unlike the --firewall mode, which prints a
            // "cannot tell" line.
            foreach (string m in Firewall.Report(own)) Harness.Env.Log(m);

            var net = new WorldNet(port, PcLanConfig.Bind, peers, "bdsp-world/" + LanFrame.Version + "/" + PcLanConfig.Fingerprint, WorldNet.DedicatedId, s => Harness.Env.Log(s), true);
            // Cancelling the event keeps the process alive so the loop ends and net.Stop runs
            // before exit.
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; quit = true; };   // Ctrl+C: stop properly
            // The beacon extra is PcLanConfig.Card as a blob, followed by one zero byte.
            net.BeaconExtra = new LanWriter().Blob(PcLanConfig.Card).U8(0).ToArray();
            net.Start();
            // Maps each player Id to the last name it reported; its size is the player count that
            // gets logged.
            var names = new Dictionary<ulong, string>();
            var events = new List<WorldEvent>();
            // The first count is logged after one minute, and later counts every ten minutes.
            var next = DateTime.Now.AddMinutes(1);
            while (!quit)
            {
                // The same list is reused on every pass, so it is emptied before each Poll.
                events.Clear();
                net.Poll(events);
                foreach (var ev in events)
                {
                    // Only the first Profile event for an Id is logged as a join. Later ones only
                    // refresh the stored name.
                    if (ev.Kind == LanFrame.Profile && ev.Data != null && ev.Data.Length > 1) { string n = new LanReader(ev.Data, 1, ev.Data.Length - 1).Str(); if (!names.ContainsKey(ev.Id)) Harness.Env.Log(n + " joined (" + (names.Count + 1) + " in the world)"); names[ev.Id] = n; }
                    else if (ev.Kind == LanFrame.Left && names.ContainsKey(ev.Id)) { string n = names[ev.Id]; names.Remove(ev.Id); Harness.Env.Log(n + " left (" + names.Count + " in the world)"); }
                }
                if (DateTime.Now >= next) { next = DateTime.Now.AddMinutes(10); Harness.Env.Log(names.Count + " player(s) in the world"); }
                // A Ctrl+C is therefore noticed within about 200 ms.
                Thread.Sleep(200);
            }
            Harness.Env.Log("closing the world");
            net.Stop();
            Thread.Sleep(300);
            return 0;
        }
    }
}
