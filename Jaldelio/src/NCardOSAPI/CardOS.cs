using System;
using System.Text;
using Jaldelio.NSCAPI;
using System.Runtime.InteropServices;

namespace Jaldelio.NCardOSAPI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A19FAA4B-B347-4E00-A95E-E002DD5F791E")]
    public class CardOS : ICardOS
    {
        /// <summary>
        /// Every command goes through this card, as an ISO 7816-4 command.
        /// </summary>
        private SmartCard _SC;

        public CardOS(SmartCard sc)
        {
            _SC = sc;
        }

        public SmartCard SmartCard
        {
            get { return _SC; }
            set { _SC = value; }
        }

        /// <summary>
        /// Select a file by its path
        /// </summary>
        /// <param name="mode">P1 of the SELECT</param>
        /// <param name="path">the file ids in hex digits, as "3F002F01"</param>
        /// <returns>The response of the SmartCard</returns>
        public ResponseAPDU SelectFile(byte mode, String path)
        {
            byte[] ids = Convert.FromHexString(path);
            return _SC.Send(new CommandAPDU(0x00, 0xA4, mode, 0x00, (byte)ids.Length, ids));
        }

        public ResponseAPDU VerifyPIN(byte id, String pin)
        {
            return _SC.Send(new CommandAPDU(0x00, 0x20, 0x00, id, (byte)pin.Length, Encoding.ASCII.GetBytes(pin)));
        }

        /// <summary>
        /// Set a new PIN without the old one
        /// </summary>
        public ResponseAPDU ChangeReferenceData(byte id, String pin)
        {
            return _SC.Send(new CommandAPDU(0x00, 0x24, 0x01, id, (byte)pin.Length, Encoding.ASCII.GetBytes(pin)));
        }

        /// <summary>
        /// Change a PIN: the data is the old PIN, then the new one
        /// </summary>
        public ResponseAPDU ChangeReferenceData(byte id, String oldpin, String newpin)
        {
            byte[] data = Encoding.ASCII.GetBytes(oldpin + newpin);
            return _SC.Send(new CommandAPDU(0x00, 0x24, 0x00, id, (byte)data.Length, data));
        }

        public ResponseAPDU ReadBinary(byte hi, byte low, byte len)
        {
            return _SC.Send(new CommandAPDU(0x00, 0xB0, hi, low, len));
        }

        /// <summary>
        /// Read toRead bytes of the current file from offset 0, in commands of at most 128 bytes
        /// </summary>
        /// <returns>The bytes read; a failing answer throws PCSCException with its status word</returns>
        public byte[] ReadBinary(int toRead)
        {
            byte[] data = new byte[toRead];
            for (int offset = 0; offset < toRead; offset += 128)
            {
                ResponseAPDU reply = ReadBinary((byte)(offset >> 8), (byte)offset, (byte)Math.Min(128, toRead - offset));
                if (!reply.Success) throw new PCSCException((reply.SW1 << 8) | reply.SW2);
                reply.DATA.CopyTo(data, offset);
            }
            return data;
        }

        /// <summary>
        /// Write len bytes of toWrite, from offset on, in one command
        /// </summary>
        public ResponseAPDU UpdateBinary(byte hi, byte low, Byte[] toWrite, Int16 offset, byte len)
        {
            byte[] chunk = new byte[len];
            Array.Copy(toWrite, offset, chunk, 0, len);
            return _SC.Send(new CommandAPDU(0x00, 0xD6, hi, low, len, chunk));
        }

        /// <summary>
        /// Write the whole array from the 16-bit address hi:low, in pieces of at most 128 bytes
        /// </summary>
        /// <returns>The first failing answer, else the last one; null for an empty array</returns>
        public ResponseAPDU UpdateBinary(Int16 hi, Int16 low, Byte[] toWrite)
        {
            ResponseAPDU reply = null;
            for (int offset = 0; offset < toWrite.Length; offset += 128)
            {
                int address = (((byte)hi << 8) | (byte)low) + offset;
                reply = UpdateBinary((byte)(address >> 8), (byte)address, toWrite, (Int16)offset, (byte)Math.Min(128, toWrite.Length - offset));
                if (!reply.Success) return reply;
            }
            return reply;
        }
    }
}
