using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace PcPlatform
{
    // pc_settings.ini's lan lines, and which build of this game/uDPRE/data/code is
    // running, read once at boot.
    //   lan=0              no LAN at all
    //   lan_port=N         base UDP port (39290)
    //   lan_bind=a.b.c.d   only listen on that one interface
    //   lan_tunnel=0       no world tunnel
    //   lan_direct=0       rooms only through the world
    //   lan_peers=a,b,c    extra addresses to look for other worlds on
    //                      (separated by commas, semicolons or spaces)
    // And uDPRE/lan.txt in the streaming assets:
    //   label=         the build's name, shown to other players
    //   family=        bdsp | lumi  (which game the build is for)
    //   release=       the uDPRE release (or "dev")
    //   code=          the code version (or "dev")
    //   dpr_tables=    hash of the Dpr tables; without it the Dpr file is hashed
    //   fingerprint=   optional, used for the label when no label is given
    public static class PcLanConfig
    {
        /// <summary>
        /// The protocol is part of both the fingerprint and the card, so changing it makes every
        /// other build mismatch.
        /// </summary>
        public const int Protocol = 3;
        public const int DefaultPort = 39290;
        public const int PortSpan = 8;
        static bool loaded;
        const int CardVersion = 1;

        public static bool Enabled { get; private set; }
        public static int Port { get; private set; }
        public static IPAddress Bind { get; private set; }
        public static bool Tunnel { get; private set; }
        public static bool Direct { get; private set; }
        public static readonly List<string> Peers = new List<string>();

        public static string Fingerprint { get; private set; }
        public static string Label { get; private set; }
        public static string Family { get; private set; }
        public static string Release { get; private set; }
        public static string Code { get; private set; }
        // hashes of the four DataFiles, then the Dpr tables
        public static readonly string[] Parts = new string[5];
        public static void Load()
        {
            // Load runs only once; a second run would add the lan_peers entries to Peers again.
            if (loaded) return;
            loaded = true;
            var ini = PcSettingsIni.ReadAll();
            string v;
            // Only an exact "0" turns LAN off; a missing key or any other value leaves it on. The
            // same applies to lan_tunnel and lan_direct.
            Enabled = !(ini.TryGetValue("lan", out v) && v.Trim() == "0");
            int p;
            // The bound is 65536 minus PortSpan. Values outside 1..65527, or anything that doesn't
            // parse, fall back to DefaultPort.
            Port = ini.TryGetValue("lan_port", out v) && int.TryParse(v.Trim(), out p) && p > 0 && p < 65528 ? p : DefaultPort;
            IPAddress ip;
            Bind = ini.TryGetValue("lan_bind", out v) && IPAddress.TryParse(v.Trim(), out ip) ? ip : null;
            Tunnel = !(ini.TryGetValue("lan_tunnel", out v) && v.Trim() == "0");
            Direct = !(ini.TryGetValue("lan_direct", out v) && v.Trim() == "0");
            if (ini.TryGetValue("lan_peers", out v))
                foreach (var one in v.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    Peers.Add(one.Trim());
            string fp = null, label = null, family = null, release = null, dpr = null, code = null;
            try
            {
                var f = Path.Combine(Path.Combine(Application.streamingAssetsPath, "uDPRE"), "lan.txt");
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f))
                    {
                        var eq = line.IndexOf('=');
                        // This skips lines with no '=' or an empty key. A key that appears twice
                        // keeps its last value.
                        if (eq <= 0) continue;
                        var key = line.Substring(0, eq).Trim();
                        var value = line.Substring(eq + 1).Trim();
                        if (key == "fingerprint") fp = value;
                        else if (key == "label") label = value;
                        else if (key == "family") family = value;
                        else if (key == "release") release = value;
                        else if (key == "dpr_tables") dpr = value;
                        else if (key == "code") code = value;
                    }
            }
            catch (Exception e) { PcConfig.Log("LAN: uDPRE/lan.txt: " + e.Message); }
            // A family in lan.txt wins over CompiledFamily; the mismatch is only logged.
            Family = string.IsNullOrEmpty(family) ? CompiledFamily : family;
            if (Family != CompiledFamily)
                PcConfig.Log("LAN: lan.txt says the game is " + Family + ", this player was built as " + CompiledFamily + " - lan.txt counts");
            Release = string.IsNullOrEmpty(release) ? "dev" : release;
            Code = string.IsNullOrEmpty(code) ? "dev" : code;
            using (var sha = SHA256.Create())
            {
                for (int i = 0; i < DataFiles.Length; i++)
                    Parts[i] = HashFile(sha, DataFiles[i]);
                // lan.txt's dpr_tables hash stands for the Dpr tables when given;
                // otherwise the Dpr file itself is hashed
                Parts[DataFiles.Length] = !string.IsNullOrEmpty(dpr)
                    ? dpr.Substring(0, Math.Min(16, dpr.Length)) : "f" + HashFile(sha, DprFile);
                var sb = new StringBuilder("bdsp-lan/" + Protocol + "/" + Family + "/" + Release + "/" + Code);
                foreach (var part in Parts) sb.Append('/').Append(part);
                // The fingerprint covers protocol, family, release, code and every part, but not
                // the label. It is the first 16 bytes of SHA-256, so 32 hex characters.
                Fingerprint = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())), 16);
            }
            // Only a missing label falls back; an empty "label=" is kept. The fp text is shortened
            // to 12 characters.
            Label = label ?? (fp == null ? "no uDPRE build info" : "uDPRE build " + fp.Substring(0, Math.Min(12, fp.Length)));
            // This must run after Parts and Label are set, because the card embeds both.
            Card = MakeCard();
            PcConfig.Log("LAN: " + (Enabled ? "on" : "OFF (pc_settings.ini lan=0)") + ", port " + Port
                + (Bind != null ? ", bind " + Bind : "")
                + (Tunnel ? "" : ", no world tunnel") + (Direct ? "" : ", rooms only through the world")
                + (Peers.Count > 0 ? ", peers " + string.Join(",", Peers.ToArray()) : "")
                + ", build " + Fingerprint + " (" + FamilyName(Family) + ", uDPRE " + Release + ", code " + Code + ", data " + string.Join(".", Parts) + "; mods: " + Label + ")");
        }
        static string HashFile(SHA256 sha, string rel)
        {
            var p = Path.Combine(Application.streamingAssetsPath, rel);
            // A missing file gives "-" and a read error gives "?". Two players missing the same
            // file still get matching parts.
            try { return File.Exists(p) ? Hex(sha.ComputeHash(File.ReadAllBytes(p)), 8) : "-"; }
            catch (Exception e) { PcConfig.Log("LAN: " + rel + ": " + e.Message); return "?"; }
        }

        public static byte[] Card { get; private set; }

        // card version, protocol, family, release, code, then the parts, then the label.
        static byte[] MakeCard()
        {
            // The field order must match the reads in Compare exactly, since the card carries no
            // field names.
            var w = new LanWriter().U8(CardVersion).U8(Protocol).Str(Family).Str(Release).Str(Code);
            foreach (var part in Parts) w.Str(part ?? "");
            return w.Str(Label ?? "").ToArray();
        }

        // Why a player isn't this build, in words, or null if they are.
        public static string Compare(byte[] card, out string theirLabel)
        {
            theirLabel = null;
            // A card shorter than two bytes is reported as an older build.
            if (card == null || card.Length < 2) return "an older uDPRE";
            var r = new LanReader(card, 0, card.Length);
            var cardVersion = r.U8();
            var proto = r.U8();
            // Either mismatch rejects the card, and the protocol number alone decides between
            // "older" and "newer".
            if (cardVersion != CardVersion || proto != Protocol)
                return proto < Protocol ? "an older uDPRE" : "a newer uDPRE";
            var family = r.Str();
            var release = r.Str();
            var code = r.Str();
            var theirs = new string[Parts.Length];
            // This reads as many parts as this build has. A card that is too short sets r.Bad
            // rather than throwing.
            for (int i = 0; i < theirs.Length; i++) theirs[i] = r.Str();
            theirLabel = r.Str();
            // Bad is checked once, after all the reads and before any field is used.
            if (r.Bad) return "an unreadable build";
            // The checks go from coarsest to finest, so the message names the biggest difference.
            if (family != Family) return "a different game (" + FamilyName(family) + ")";
            if (release != Release) return "uDPRE " + release + " (you have " + Release + ")";
            if (code != Code)
                return Family == "lumi" ? "another version of the Luminescent pack (" + code.Replace("luminescent-", "") + ", you have " + Code.Replace("luminescent-", "") + ")"
                    : "another game player";
            for (int i = 0; i < theirs.Length; i++)
                if (theirs[i] != Parts[i]) return "different " + PartWords[i];
            return null;
        }
        public static string FamilyName(string family)
        {
            if (family == "lumi") return "Luminescent Platinum";
            if (family == CompiledFamily) return "Brilliant Diamond";
            return family;
        }
        public static string Hex(byte[] b, int n)
        {
            var s = new StringBuilder(n * 2);
            // This stops early if the array holds fewer than n bytes.
            for (int i = 0; i < n && i < b.Length; i++) s.Append(b[i].ToString("x2"));
            return s.ToString();
        }

        // The data files whose hashes make up the build, relative to the streaming assets.
        static readonly string[] DataFiles =
        {
            "AssetAssistant/Pml/personal_masterdatas",
            "AssetAssistant/Battle/battle_masterdatas",
            "AssetAssistant/Contest/md/contest_masterdatas",
            "AssetAssistant/UnderGround/masterdata",
        };
        // What each part is called when it differs.
        static readonly string[] PartWords = { "Pokemon data", "battle data", "contest data", "Underground data", "Dpr tables" };
        const string DprFile = "AssetAssistant/Dpr/masterdatas";
        // the game this player was built for
        const string CompiledFamily = "bdsp";
    }

    // A world we can see that isn't ours.
    sealed class OtherWorld
    {
        public ulong HostId;
        public int Players;
        public byte[] Extra;
        public string Address;
        public long HeardAt;
    }
}
