/*
 * Extends SmartOS with a plain binary read and a chunked binary update, both sent through the
 * inherited SmartCard property. The constants give callers names for memory areas and PIN ids.
 */
using System;
using Jaldelio.NSCAPI;
using System.Runtime.InteropServices;

namespace Jaldelio.SmartOSAPI
{
    [Guid("D39EEA92-4170-4b18-B735-79D8454ECD27")]
    public interface ISmartOSK1
    {
        ResponseAPDU ReadBinary(byte hi, byte low, byte len);
        ResponseAPDU UpdateBinary(byte hi, byte low, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] toWrite);
    }
    
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("622AC302-D92E-473b-91ED-5671D820551A")]
    public class SmartOSK1 : SmartOS, ISmartOSK1
    {
        public const byte PUBLIC_MEMORY = 0x01;
        public const byte PRIVATE_MEMORY = 0x02;

        public const byte PIN = 0x01;
        public const byte PUK = 0x02;

        public SmartOSK1(SmartCard sc) : base(sc) { }
        
        /// <summary>
        /// Read from the SmartOS
        /// </summary>
        /// <param name="hi">high byte of the offset</param>
        /// <param name="low">low byte of the offset</param>
        /// <param name="len">number of bytes to read</param>
        /// <returns>The response of the SmartCard</returns>
        public ResponseAPDU ReadBinary(byte hi, byte low, byte len)
        {
            // Sends ISO 7816-4 READ BINARY: hi and low go in as P1 and P2 to form the offset, and
            // len is the expected length.
            CommandAPDU command_apdu = new CommandAPDU(0x00, 0xB0, hi, low, len);
            return SmartCard.Send(command_apdu);
        }

        /// <summary>
        /// Write to the SmartOS
        /// </summary>
        /// <param name="toWrite">bytes to write</param>
        /// <returns>The response of the SmartCard</returns>
        public ResponseAPDU UpdateBinary(byte hi, byte low, Byte[] toWrite)
        {
            // Writes in pieces of at most 128 bytes, each at the start address plus the bytes
            // already sent. For example, 300 bytes at 0x01F0 go as 128 bytes at 0x01F0, 128 at
            // 0x0270 and 44 at 0x02F0.
            int len = toWrite.Length;
            int offset = 0;
            byte apdusize;
            // If toWrite is empty the loop never runs, and null is returned.
            ResponseAPDU reply = null;

            while(len > 0)
            {
                if(len > 128)
                    apdusize = 128;
                else
                    apdusize = (byte)len;

                byte[] chunk = new byte[apdusize];
                Array.Copy(toWrite, offset, chunk, 0, apdusize);
                // The start address is rebuilt as a 16-bit value plus the running offset, then
                // split back into P1 and P2. The byte casts drop any bits above 16.
                int address = ((hi << 8) | low) + offset;
                CommandAPDU command_apdu = new CommandAPDU(0x00, 0xD6, (byte)(address >> 8), (byte)address, apdusize, chunk);
                reply = SmartCard.Send(command_apdu);
                // Stops at the first failed piece and returns its reply; the pieces already
                // written stay written.
                if(!reply.Success)
                {
                    return reply;
                }
                len -= apdusize;
                offset += apdusize;
            }
 
            // The reply of the last piece.
            return reply;
        }
    }
}
