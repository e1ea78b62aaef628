/*
 * Splits a card's answer into its data and the two trailing status bytes, and derives success and
 * the 16-bit status word from them.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A0554C15-6EEB-4155-A97B-0F1804EBCF6F")]
    public class ResponseAPDU : IResponseAPDU
    {
        /// <summary>
        /// Made from the card's answer: its data, then SW1 SW2.
        /// </summary>
        public ResponseAPDU(byte[] response)
        {
            DATA = new byte[response.Length - 2];
            Array.Copy(response, DATA, DATA.Length);
            SW1 = response[response.Length - 2];
            SW2 = response[response.Length - 1];
        }

        public Byte[] DATA { get; private set; }
        public bool Success { get { return SW1 == 0x90 && SW2 == 0x00; } }
        public byte SW1 { get; private set; }
        /// <summary>
        /// The cast makes words from 0x8000 up negative: 0x9000 is -28672.
        /// </summary>
        public short SW1SW2 { get { return (short)((SW1 << 8) | SW2); } }
        public byte SW2 { get; private set; }
    }
}
