/*
 * Holds one command for a card and lays it out as bytes for SmartCard.Send, which transmits
 * whatever ToArray gives. The constructor chosen decides the form: one with data and no Le, one
 * with Le and no data, or both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("51868526-EC03-4207-98A4-D54AE36A6492")]
    public class CommandAPDU : ICommandAPDU
    {
        private byte _le;
        /// <summary>
        /// Set only by the LE setter, so ToArray adds an Le byte just for commands given one; an Le
        /// of 0 still adds a byte.
        /// </summary>
        private bool _hasLE;

        public CommandAPDU(byte cla, byte ins, byte p1, byte p2, byte le)
        {
            CLA = cla; INS = ins; P1 = p1; P2 = p2; LE = le; P3 = le;
        }

        public CommandAPDU(byte cla, byte ins, byte p1, byte p2, byte lc, byte[] data)
        {
            // LE is not set here, so a command with data alone, such as SelectFile's, ends after
            // its data.
            CLA = cla; INS = ins; P1 = p1; P2 = p2; LC = lc; DATA = data; P3 = lc;
        }

        public CommandAPDU(byte cla, byte ins, byte p1, byte p2, byte lc, byte[] data, byte le)
            : this(cla, ins, p1, p2, lc, data)
        {
            LE = le;
        }

        public byte CLA { get; set; }
        public byte[] DATA { get; set; }
        public byte INS { get; set; }
        public byte LC { get; set; }
        public byte LE { get { return _le; } set { _le = value; _hasLE = true; } }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        /// <summary>
        /// Lc where there is data, else Le.
        /// </summary>
        public byte P3 { get; set; }

        /// <summary>
        /// The bytes that go to the card: CLA INS P1 P2 [Lc DATA] [Le].
        /// </summary>
        internal byte[] ToArray()
        {
            List<byte> bytes = new List<byte> { CLA, INS, P1, P2 };
            // Lc comes from LC as stored, not from DATA.Length, so the two must agree;
            // SelectFile(0x08, "3F002F01") gives 00 A4 08 00 04 3F 00 2F 01.
            if (DATA != null)
            {
                bytes.Add(LC);
                bytes.AddRange(DATA);
            }
            // ReadBinary(0, 0, 128) gives the five bytes 00 B0 00 00 80.
            if (_hasLE) bytes.Add(LE);
            return bytes.ToArray();
        }
    }
}
