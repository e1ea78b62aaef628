// A stand-in for a smart card, not a real one: a virtual card that connects to vpcd, the virtual
// reader of pcsc-lite, and answers the commands of SmartOS, SmartOSK1, SmartOSKW and CardOS from
// state that it keeps in memory while it runs. Usage: VirtualCard [port], 35963 where none is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VirtualCard
{
    public class Program
    {
        // T=1 only, no historical bytes.
        static readonly byte[] Atr = { 0x3B, 0x80, 0x01, 0x81 };
        const string FormatKey = "0123456789";
        const string StartPin = "12345678";

        static byte[] cardId = new byte[8];
        static Dictionary<string, byte[]> files;
        static byte[] current, owner;
        static Dictionary<int, string> pins;
        static Dictionary<int, int> triesLeft;
        static int balance, formatKeyErrors;
        static byte lifecycle = 0x10;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 35963;
            new Random().NextBytes(cardId);
            Clear();
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        Serve(client.GetStream());
                    }
                }
                catch (Exception e) when (e is SocketException || e is IOException) { }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// vpcd's messages: a 2-byte big-endian length, then that many bytes, both ways.
        /// </summary>
        static void Serve(NetworkStream stream)
        {
            byte[] head = new byte[2];
            while (true)
            {
                stream.ReadExactly(head);
                byte[] message = new byte[(head[0] << 8) | head[1]];
                stream.ReadExactly(message);
                // A 1-byte message is a control: only 0x04 (get ATR) is answered.
                byte[] answer = message.Length > 1 ? Handle(message) : message[0] == 0x04 ? Atr : null;
                if (answer == null) continue;
                stream.Write(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length });
                stream.Write(answer);
            }
        }

        static void Clear()
        {
            files = new Dictionary<string, byte[]>();
            current = new byte[4096];
            owner = new byte[4096];
            pins = new Dictionary<int, string>();
            triesLeft = new Dictionary<int, int>();
            balance = 0;
            formatKeyErrors = 0;
        }

        static byte[] Handle(byte[] c)
        {
            // Only short commands are parsed: one in extended-length form is read as if its first
            // length byte were Lc.
            int lc = c.Length > 5 ? c[4] : 0;
            byte[] data = c[Math.Min(5, c.Length)..Math.Min(5 + lc, c.Length)];
            int le = c.Length == 5 ? c[4] : c.Length > 5 + lc ? c[5 + lc] : 0;
            int offset = (c[2] << 8) | c[3];
            switch ((c[0] << 8) | c[1])
            {
                case 0x00B0: return Read(current, offset, le == 0 ? 256 : le);
                case 0x80B0: return Read(owner, offset, le == 0 ? 256 : le);
                case 0x00D6: return Write(current, offset, data);
                case 0x80D6: return Write(owner, offset, data);
                // A path with no file gets a new zeroed 4096-byte file and 9000, and P1 and P2 are
                // ignored, unlike an ISO 7816-4 card, which answers 6A82 for a file it does not
                // find.
                case 0x00A4:
                    string path = Convert.ToHexString(data);
                    if (!files.ContainsKey(path)) files[path] = new byte[4096];
                    current = files[path];
                    return Status(0x9000);
                case 0x0020: return Verify(c[3], data);
                case 0x0024: return Change(c[2], c[3], data);
                case 0x00CA: return GetData(c[3]);
                case 0xC041:
                    if (Encoding.ASCII.GetString(data) != FormatKey)
                    {
                        formatKeyErrors++;
                        return Status(0x6982);
                    }
                    Clear();
                    lifecycle = 0x20;
                    return Status(0x9000);
                case 0x80D3: balance = Amount(data); return Status(0x9000);
                case 0x80D1: balance += Amount(data); return Status(0x9000);
                case 0x80D2:
                    if (balance - Amount(data) < 0) return Status(0x6985);
                    balance -= Amount(data);
                    return Status(0x9000);
                case 0x80B1:
                    return Status(0x9000, (byte)(balance >> 24), (byte)(balance >> 16), (byte)(balance >> 8), (byte)balance);
                // Any other CLA and INS pair gives 6D00, also for an unknown class, where an ISO
                // 7816-4 card answers 6E00.
                default: return Status(0x6D00);
            }
        }

        static byte[] Status(int sw, params byte[] data)
        {
            byte[] answer = new byte[data.Length + 2];
            data.CopyTo(answer, 0);
            answer[data.Length] = (byte)(sw >> 8);
            answer[data.Length + 1] = (byte)sw;
            return answer;
        }

        static int Amount(byte[] data)
        {
            return (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        }

        static byte[] Read(byte[] memory, int offset, int length)
        {
            if (offset + length > memory.Length) return Status(0x6B00);
            return Status(0x9000, memory[offset..(offset + length)]);
        }

        static byte[] Write(byte[] memory, int offset, byte[] data)
        {
            if (offset + data.Length > memory.Length) return Status(0x6B00);
            data.CopyTo(memory, offset);
            return Status(0x9000);
        }

        static string Pin(int id)
        {
            return pins.TryGetValue(id, out string pin) ? pin : StartPin;
        }

        static int TriesLeft(int id)
        {
            return triesLeft.TryGetValue(id, out int left) ? left : 3;
        }

        static byte[] Verify(int id, byte[] pin)
        {
            if (TriesLeft(id) == 0) return Status(0x6983);
            if (Encoding.ASCII.GetString(pin) != Pin(id))
            {
                triesLeft[id] = TriesLeft(id) - 1;
                return Status(0x63C0 | triesLeft[id]);
            }
            triesLeft[id] = 3;
            return Status(0x9000);
        }

        /// <summary>
        /// P1 00 with more data than the PIN: the old PIN, checked as Verify does, then the new one;
        /// otherwise all the data is the new PIN.
        /// </summary>
        static byte[] Change(int p1, int id, byte[] data)
        {
            int oldLength = Pin(id).Length;
            if (p1 == 0 && data.Length > oldLength)
            {
                byte[] answer = Verify(id, data[..oldLength]);
                if (answer[0] != 0x90) return answer;
                data = data[oldLength..];
            }
            pins[id] = Encoding.ASCII.GetString(data);
            return Status(0x9000);
        }

        static byte[] GetData(int mode)
        {
            switch (mode)
            {
                case 0x80: return Status(0x9000, Encoding.ASCII.GetBytes("VirtualCard"));
                case 0x81: return Status(0x9000, cardId);
                case 0x83: return Status(0x9000, lifecycle);
                case 0x85: return Status(0x9000, (byte)formatKeyErrors);
                case 0x86: return Status(0x9000, (byte)(3 - TriesLeft(1)));
                case 0x87: return Status(0x9000, (byte)(3 - TriesLeft(2)));
                default: return Status(0x6A88);
            }
        }
    }
}
