using System;
using System.Collections.Generic;

namespace PcPlatform
{
    // The world host's key-value records.
    //   request: u8 op + str key; op 1 put: i32 lifetime ms (0: until the owner leaves) + blob
    //   value; op 2 get; op 3 delete (the owner's own records only)
    //   record:  u8 1 + str key + u64 owner + i64 expiry (UTC ms, 0 for none) + blob value
    //   removed or absent: u8 3 + str key
    // A put and a delete are announced to all; a get is answered to the asker alone.
    internal sealed class KvStore
    {
        const byte Put = 1, Get = 2, Delete = 3;

        sealed class Record { public ulong Owner; public long Expiry; public byte[] Value; }
        readonly Dictionary<string, Record> records = new Dictionary<string, Record>();

        public void Handle(ulong from, byte[] request, long nowUtcMs, Action<byte[]> reply, Action<byte[]> all)
        {
            var r = new LanReader(request, 0, request.Length);
            int op = r.U8();
            string key = r.Str();
            if (op == Put)
            {
                int life = r.I32();
                byte[] value = r.Blob();
                if (r.Bad) return;
                var rec = new Record { Owner = from, Expiry = life > 0 ? nowUtcMs + life : 0, Value = value };
                records[key] = rec;
                all(Found(key, rec));
            }
            else if (r.Bad) return;
            else if (op == Get)
            {
                Record rec;
                reply(records.TryGetValue(key, out rec) ? Found(key, rec) : Gone(key));
            }
            else if (op == Delete)
            {
                Record rec;
                if (records.TryGetValue(key, out rec) && rec.Owner == from) { records.Remove(key); all(Gone(key)); }
            }
        }

        public void Clear() { records.Clear(); }

        public void Sweep(long nowUtcMs, Action<byte[]> all) { RemoveWhere(rec => rec.Expiry != 0 && rec.Expiry <= nowUtcMs, all); }

        public void DropOwner(ulong id, Action<byte[]> all) { RemoveWhere(rec => rec.Owner == id, all); }

        void RemoveWhere(Predicate<Record> gone, Action<byte[]> all)
        {
            var keys = new List<string>();
            foreach (var kv in records) if (gone(kv.Value)) keys.Add(kv.Key);
            foreach (var key in keys) { records.Remove(key); all(Gone(key)); }
        }

        static byte[] Found(string key, Record rec) { return new LanWriter().U8(1).Str(key).U64(rec.Owner).I64(rec.Expiry).Blob(rec.Value).ToArray(); }
        static byte[] Gone(string key) { return new LanWriter().U8(3).Str(key).ToArray(); }
    }
}
