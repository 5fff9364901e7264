// Stand-in for the Bluetooth LE readers themselves (stubs/): the simulated neighbourhood behind the
// Windows Runtime stand-in. Readers come from readers.txt, events from events.txt (both in
// Neighbourhood.Folder) or from the API below; each reader answers what it is sent (CCID on CV and
// CPS, presence, settings, battery status, QR code, firmware update).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Stubs.Ble
{
    public static class Neighbourhood
    {
        internal static readonly object Sync = new object();
        private static readonly List<SimReader> readers = new List<SimReader>();
        private static bool started;

        // Delay before an inquiry watcher reports EnumerationCompleted.
        public static int InquiryMs { get; set; } = 3000;
        // Time a reader stays unreachable while it restarts after a firmware update.
        public static int RestartMs { get; set; } = 2000;

        // SYNOZA_SIM_DIR, or <temp>/synoza-sim: holds readers.txt and events.txt.
        public static string Folder
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("SYNOZA_SIM_DIR");
                return string.IsNullOrEmpty(d) ? Path.Combine(Path.GetTempPath(), "synoza-sim") : d;
            }
        }

        // Replaces the current readers with those of the file.
        public static void Load(string path)
        {
            List<SimReader> list = ParseReaders(path);
            lock (Sync)
            {
                Start();
                readers.Clear();
                readers.AddRange(list);
            }
        }

        // By id, else by name; null when none.
        public static SimReader Get(string id)
        {
            lock (Sync)
            {
                return Find(id) ?? readers.FirstOrDefault(r => string.Equals(r.Name, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Applies one event line (syntax of events.txt). An unknown line is reported on Console.Error.
        public static void Apply(string eventLine)
        {
            string line = (eventLine ?? "").TrimEnd('\r', '\n');
            string body = line.TrimStart();
            if (body.Trim().Length == 0 || body.StartsWith("#")) return;
            int cut = 0;
            while (cut < body.Length && !char.IsWhiteSpace(body[cut])) cut++;
            string verb = body.Substring(0, cut).ToLowerInvariant();
            string rest = body.Substring(cut).TrimStart();
            bool done = false;
            lock (Sync)
            {
                Start();
                // The reader is named by its id or its name (which may hold spaces): longest match.
                SimReader r = null;
                int len = 0;
                foreach (SimReader c in readers)
                    foreach (string key in new[] { c.Id, c.Name })
                        if (!string.IsNullOrEmpty(key) && key.Length > len && rest.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                            && (rest.Length == key.Length || char.IsWhiteSpace(rest[key.Length])))
                        {
                            r = c;
                            len = key.Length;
                        }
                if (r != null)
                {
                    string args = rest.Substring(len);
                    if (args.Length > 0) args = args.Substring(1); // the separating blank
                    done = r.Apply(verb, args);
                }
            }
            if (!done) Console.Error.WriteLine("Stubs.Ble: ignored event line: " + line);
        }

        // Exact id (case-insensitive); starts the neighbourhood on first use.
        internal static SimReader Find(string id)
        {
            lock (Sync)
            {
                Start();
                return id == null ? null : readers.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal static List<SimReader> Snapshot(Func<SimReader, bool> filter)
        {
            lock (Sync) { Start(); return readers.Where(filter).ToList(); }
        }

        // Lazy start: loads readers.txt and tails events.txt (lines appended from now on).
        internal static void Start()
        {
            lock (Sync)
            {
                if (started) return;
                started = true;
                try
                {
                    string folder = Folder;
                    Directory.CreateDirectory(folder);
                    string readersFile = Path.Combine(folder, "readers.txt");
                    if (File.Exists(readersFile)) readers.AddRange(ParseReaders(readersFile));
                    string eventsFile = Path.Combine(folder, "events.txt");
                    long from = File.Exists(eventsFile) ? new FileInfo(eventsFile).Length : 0;
                    new Thread(() => Tail(eventsFile, from)) { IsBackground = true, Name = "Stubs.Ble events" }.Start();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Stubs.Ble: start failed: " + e.Message);
                }
            }
        }

        private static void Tail(string path, long position)
        {
            var pending = new List<byte>();
            while (true)
            {
                Thread.Sleep(200);
                try
                {
                    if (!File.Exists(path)) { position = 0; pending.Clear(); continue; }
                    byte[] fresh;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (fs.Length < position) { position = 0; pending.Clear(); } // truncated or new file
                        if (fs.Length == position) continue;
                        fs.Position = position;
                        fresh = new byte[fs.Length - position];
                        int n = 0, got;
                        while (n < fresh.Length && (got = fs.Read(fresh, n, fresh.Length - n)) > 0) n += got;
                        position += n;
                        if (n < fresh.Length) Array.Resize(ref fresh, n);
                    }
                    pending.AddRange(fresh);
                    int nl;
                    while ((nl = pending.IndexOf((byte)'\n')) >= 0)
                    {
                        string line = Encoding.UTF8.GetString(pending.GetRange(0, nl).ToArray());
                        pending.RemoveRange(0, nl + 1);
                        Apply(line);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Stubs.Ble: events.txt: " + e.Message);
                }
            }
        }

        // id|name|paired|pin|model|serial|firmware|hardware|software|maker|settings
        private static List<SimReader> ParseReaders(string path)
        {
            var list = new List<SimReader>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string[] f = t.Split('|').Select(s => s.Trim()).ToArray();
                byte[] settings = f.Length == 11 ? (f[10].Length == 0 ? new byte[5] : SimReader.Hex(f[10])) : null;
                if (f.Length != 11 || f[0].Length == 0 || settings == null || settings.Length != 5)
                {
                    Console.Error.WriteLine("Stubs.Ble: ignored reader line: " + raw);
                    continue;
                }
                list.Add(new SimReader
                {
                    Id = f[0], Name = f[1], Paired = f[2].Equals("yes", StringComparison.OrdinalIgnoreCase),
                    Pin = f[3].Length == 0 ? null : f[3], Model = f[4], Serial = f[5], Firmware = f[6],
                    Hardware = f[7], Software = f[8], Maker = f[9], Settings = settings,
                });
            }
            return list;
        }
    }

    public class SimReader
    {
        public string Id, Name;
        public bool Paired;
        public string Pin;                  // null or empty: pairing is ConfirmOnly
        public string Model, Serial, Firmware, Hardware, Software, Maker;
        public byte[] Settings = new byte[5]; // value of 0xBBF0
        public bool InRange = true, LinkUp = true, Wired;
        public byte[] CvAtr, CpsAtr;        // card in the slot (null: empty slot)
        public byte[] OtaImage;             // last complete firmware image received
        public int Restarts;

        // Live (not disposed) device objects for this reader. All state below: under Neighbourhood.Sync.
        internal readonly List<BluetoothLEDevice> Devices = new List<BluetoothLEDevice>();
        internal bool CvActive, CpsActive;  // card powered on
        private List<byte> ota;             // firmware image being received (null: no update)
        private long otaLength;

        internal bool Connected => InRange && LinkUp;

        // Services in order, each followed by its characteristics.
        internal static readonly ushort[][] Layout =
        {
            new ushort[] { 0x180A, 0x2A24, 0x2A25, 0x2A26, 0x2A27, 0x2A28, 0x2A29 },
            new ushort[] { 0x180F, 0x2A19, 0x2BED },
            new ushort[] { 0xBCEA, 0xBCEB, 0xBCEC },
            new ushort[] { 0xBBEA, 0xBBEB, 0xBBEC, 0xBBED, 0xBBEE, 0xBBFC, 0xBBFE, 0xBBEF, 0xBBF0 },
        };

        internal static Guid Uuid(ushort id) => new Guid($"0000{id:x4}-0000-1000-8000-00805f9b34fb");

        internal static GattCharacteristicProperties PropertiesOf(ushort id)
        {
            const GattCharacteristicProperties R = GattCharacteristicProperties.Read, W = GattCharacteristicProperties.Write,
                WNR = GattCharacteristicProperties.WriteWithoutResponse, N = GattCharacteristicProperties.Notify;
            switch (id)
            {
                case 0x2A19: case 0x2BED: case 0xBBFC: case 0xBBFE: return R | N;
                case 0xBCEB: return W;
                case 0xBCEC: case 0xBBEB: case 0xBBED: return W | WNR;
                case 0xBBEC: case 0xBBEE: case 0xBBEF: return N;
                case 0xBBF0: return R | W;
                default: return R; // 0x2A24 … 0x2A29
            }
        }

        internal byte[] Read(ushort id)
        {
            switch (id)
            {
                case 0x2A24: return Text(Model);
                case 0x2A25: return Text(Serial);
                case 0x2A26: return Text(Firmware);
                case 0x2A27: return Text(Hardware);
                case 0x2A28: return Text(Software);
                case 0x2A29: return Text(Maker);
                // The level is fixed at 100 here, whatever the simulated reader does; a Battery
                // Level characteristic normally reports the current charge as a percentage from 0
                // to 100.
                case 0x2A19: return new byte[] { 100 };
                case 0x2BED: return WiredValue();
                case 0xBBFC: return new byte[] { 0x50, (byte)(CvAtr != null ? 1 : 0) };
                case 0xBBFE: return new byte[] { 0x50, (byte)(CpsAtr != null ? 1 : 0) };
                case 0xBBF0: return (byte[])Settings.Clone();
                default: return new byte[0];
            }
        }

        internal GattCommunicationStatus Write(ushort id, byte[] data, GattWriteOption option)
        {
            switch (id)
            {
                case 0xBBEB: Ccid(true, data); return GattCommunicationStatus.Success;
                case 0xBBED: Ccid(false, data); return GattCommunicationStatus.Success;
                case 0xBBF0:
                    if (option != GattWriteOption.WriteWithResponse || data.Length != 5) return GattCommunicationStatus.ProtocolError;
                    Settings = (byte[])data.Clone();
                    return GattCommunicationStatus.Success;
                case 0xBCEB: return OtaControl(data);
                case 0xBCEC:
                    if (ota == null || ota.Count + data.Length > otaLength) return GattCommunicationStatus.ProtocolError;
                    ota.AddRange(data);
                    return GattCommunicationStatus.Success;
                default: return GattCommunicationStatus.ProtocolError;
            }
        }

        // 01 L0 L1 L2 L3 starts an update of L bytes; 02 ends it (the reader then restarts).
        private GattCommunicationStatus OtaControl(byte[] data)
        {
            if (data.Length == 5 && data[0] == 0x01)
            {
                otaLength = BitConverter.ToUInt32(data, 1);
                ota = new List<byte>();
                return GattCommunicationStatus.Success;
            }
            if (data.Length == 1 && data[0] == 0x02)
            {
                bool complete = ota != null && ota.Count == otaLength;
                byte[] image = complete ? ota.ToArray() : null;
                ota = null;
                if (!complete) return GattCommunicationStatus.ProtocolError;
                OtaImage = image;
                Restarts++;
                Task.Delay(200).ContinueWith(_ =>
                {
                    lock (Neighbourhood.Sync) ChangeLink(() => { LinkUp = false; CvActive = CpsActive = false; });
                    Task.Delay(Neighbourhood.RestartMs).ContinueWith(__ =>
                    {
                        lock (Neighbourhood.Sync) ChangeLink(() => LinkUp = true);
                    });
                });
                return GattCommunicationStatus.Success;
            }
            return GattCommunicationStatus.ProtocolError;
        }

        // CCID: one write = one command; the reply goes out on rx in notifications of 20 bytes at most.
        private void Ccid(bool cv, byte[] cmd)
        {
            if (cmd.Length < 10) return;
            byte[] atr = cv ? CvAtr : CpsAtr;
            bool active = cv ? CvActive : CpsActive;
            byte slot = cmd[5], seq = cmd[6];
            byte state = (byte)(atr == null ? 0x02 : active ? 0x00 : 0x01);
            byte[] reply;
            switch (cmd[0])
            {
                case 0x62: // PC_to_RDR_IccPowerOn
                    if (atr == null) { reply = Frame(0x80, slot, seq, 0x42, 0xFE, null); break; }
                    if (cv) CvActive = true; else CpsActive = true;
                    reply = Frame(0x80, slot, seq, 0x00, 0x00, atr);
                    break;
                case 0x63: // PC_to_RDR_IccPowerOff
                    if (cv) CvActive = false; else CpsActive = false;
                    reply = Frame(0x81, slot, seq, (byte)(atr == null ? 0x02 : 0x01), 0x00, null);
                    break;
                case 0x65: // PC_to_RDR_GetSlotStatus
                    reply = Frame(0x81, slot, seq, state, 0x00, null);
                    break;
                case 0x6F: // PC_to_RDR_XfrBlock: the APDU comes back followed by 90 00
                    // A card that is inserted but not powered on still answers a transfer here; a
                    // CCID reader fails a transfer to an unpowered card.
                    if (atr == null) { reply = Frame(0x80, slot, seq, 0x42, 0xFE, null); break; }
                    long len = Math.Min(BitConverter.ToUInt32(cmd, 1), (long)cmd.Length - 10);
                    byte[] data = new byte[len + 2];
                    Array.Copy(cmd, 10, data, 0, len);
                    data[len] = 0x90;
                    data[len + 1] = 0x00;
                    reply = Frame(0x80, slot, seq, 0x00, 0x00, data);
                    break;
                default: // command not supported
                    reply = Frame(0x81, slot, seq, (byte)(0x40 | state), 0x00, null);
                    break;
            }
            ushort rx = (ushort)(cv ? 0xBBEC : 0xBBEE);
            for (int i = 0; i < reply.Length; i += 20)
                Notify(rx, reply.Skip(i).Take(20).ToArray());
        }

        private static byte[] Frame(byte type, byte slot, byte seq, byte status, byte error, byte[] data)
        {
            int n = data == null ? 0 : data.Length;
            byte[] f = new byte[10 + n];
            f[0] = type;
            BitConverter.GetBytes(n).CopyTo(f, 1);
            f[5] = slot;
            f[6] = seq;
            f[7] = status;
            f[8] = error;
            if (n > 0) data.CopyTo(f, 10);
            return f;
        }

        // Event verbs of Neighbourhood.Apply; false when the line does not fit.
        internal bool Apply(string verb, string args)
        {
            string[] words = args.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "insert":
                case "remove":
                    if (words.Length < 1) return false;
                    bool cv = words[0].Equals("CV", StringComparison.OrdinalIgnoreCase);
                    if (!cv && !words[0].Equals("CPS", StringComparison.OrdinalIgnoreCase)) return false;
                    byte[] atr = null;
                    if (verb == "insert")
                    {
                        atr = Hex(string.Concat(words.Skip(1)));
                        if (atr == null || atr.Length == 0) return false;
                    }
                    else if (words.Length != 1) return false;
                    if (cv) { CvAtr = atr; CvActive = false; } else { CpsAtr = atr; CpsActive = false; }
                    Notify((ushort)(cv ? 0xBBFC : 0xBBFE), new byte[] { 0x50, (byte)(atr != null ? 0x03 : 0x02) });
                    return true;
                case "qr":
                    Notify(0xBBEF, Encoding.UTF8.GetBytes(args));
                    return true;
                case "plug":
                case "unplug":
                    Wired = verb == "plug";
                    Notify(0x2BED, WiredValue());
                    return true;
                case "drop": ChangeLink(() => LinkUp = false); return true;
                case "restore": ChangeLink(() => LinkUp = true); return true;
                case "out": ChangeLink(() => { InRange = false; LinkUp = false; }); return true;
                case "in": ChangeLink(() => { InRange = true; LinkUp = true; }); return true;
                default: return false;
            }
        }

        // Applies a change of range/link; ConnectionStatusChanged on every live device if the status moved.
        private void ChangeLink(Action change)
        {
            bool before = Connected;
            change();
            if (before != Connected)
                foreach (BluetoothLEDevice d in Devices) d.PostConnectionStatusChanged();
        }

        // To subscribed characteristics of live devices, in order per device, off the caller's thread.
        private void Notify(ushort id, byte[] value)
        {
            if (!Connected) return;
            foreach (BluetoothLEDevice d in Devices)
            {
                if (!d.Characteristics.TryGetValue(id, out GattCharacteristic c) || !c.Subscribed) continue;
                BluetoothLEDevice device = d;
                d.Queue.Post(() => { if (!device.Disposed) c.Raise(value); });
            }
        }

        // Battery level status: flags, then power state LE16 whose bits 1-2 = 1 when wired.
        private byte[] WiredValue() => new byte[] { 0x00, (byte)(Wired ? 0x02 : 0x00), 0x00 };

        private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s ?? "");

        internal static byte[] Hex(string s)
        {
            if (s == null || s.Length % 2 != 0) return null;
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                if (!byte.TryParse(s.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out b[i])) return null;
            return b;
        }
    }

    // Runs posted actions one after the other on the thread pool (one queue per device).
    internal sealed class SerialQueue
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private bool running;

        internal void Post(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                if (running) return;
                running = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Run());
        }

        private void Run()
        {
            while (true)
            {
                Action next;
                lock (queue)
                {
                    if (queue.Count == 0) { running = false; return; }
                    next = queue.Dequeue();
                }
                try { next(); }
                catch (Exception e) { Console.Error.WriteLine("Stubs.Ble: event handler threw: " + e); }
            }
        }
    }
}
