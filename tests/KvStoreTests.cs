/*
 * Checks the world link's key-value records between members 2 and 3 on port 39430. A put reaches
 * both members, asking for an unknown key answers "gone", only the owner's delete takes effect, a
 * record with a lifetime expires on its own, and a record goes when its owner stops. Put and Ask
 * build the requests, and Read turns each reply into a short string.
 */
using System.Text;
using PcPlatform;
using Xunit;

public class KvStoreTests
{
    /// <summary>
    /// Layout is op 1, key, lifetime in ms, then the value as a blob. As the test shows, 0 keeps
    /// the record until it is deleted, while 300 makes it disappear unasked.
    /// </summary>
    static byte[] Put(string key, int ms, string value) { return new LanWriter().U8(1).Str(key).I32(ms).Blob(Encoding.UTF8.GetBytes(value)).ToArray(); }
    static byte[] Ask(int op, string key) { return new LanWriter().U8(op).Str(key).ToArray(); }

    // "found key owner value" or "gone key"
    static string Read(WorldEvent e)
    {
        var r = new LanReader(e.Data, 0, e.Data.Length);
        // Op 3 carries only the key. Any other op is read as key, owner id, an I64 that is
        // skipped, then the value.
        if (r.U8() == 3) return "gone " + r.Str();
        string key = r.Str(); ulong owner = r.U64(); r.I64();
        return "found " + key + " " + owner + " " + Encoding.UTF8.GetString(r.Blob());
    }

    static string NextKv(Member m) { WorldEvent e = m.Next(LanFrame.Kv); return e == null ? null : Read(e); }

    [Fact]
    public void RecordsArePutAskedDeletedExpiredAndDroppedWithTheirOwner()
    {
        using (var a = new Member(39430, 2))
        using (var b = new Member(39430, 3))
        {
            Assert.True(Help.Until(() => a.Net.IsHost && b.Joined));
            b.Net.SendKv(Put("door", 0, "open"));
            // The owner in the reply is 3, the member that put the record.
            Assert.Equal("found door 3 open", NextKv(a));
            Assert.Equal("found door 3 open", NextKv(b));

            a.Net.SendKv(Ask(2, "bell"));
            Assert.Equal("gone bell", NextKv(a));

            a.Net.SendKv(Ask(3, "door"));   // not the owner: nothing happens
            b.Net.SendKv(Ask(2, "door"));
            Assert.Equal("found door 3 open", NextKv(b));
            b.Net.SendKv(Ask(3, "door"));
            Assert.Equal("gone door", NextKv(a));
            Assert.Equal("gone door", NextKv(b));

            b.Net.SendKv(Put("flag", 300, "up"));
            Assert.Equal("found flag 3 up", NextKv(a));
            // The 300 ms record is reported gone without any delete.
            Assert.Equal("gone flag", NextKv(a));

            b.Net.SendKv(Put("seat", 0, "taken"));
            Assert.Equal("found seat 3 taken", NextKv(a));
            b.Net.Stop();
            // Stopping b, the owner, removes "seat" for the remaining member.
            Assert.Equal("gone seat", NextKv(a));
        }
    }
}
