/*
 * Extends SmartOS with CLA 0x80 commands for an owner data area and a stored balance. Owner data
 * is read and written by offset. The balance is set, read, increased and decreased with four-byte
 * big-endian amounts. GetBalanceAsLong sends GetBalance and either decodes the four returned bytes
 * or turns the failure status words into a negative number.
 */
using System;
using Jaldelio.NSCAPI;
using System.Runtime.InteropServices;

namespace Jaldelio.SmartOSAPI
{
    [Guid("7E2C52CF-78B5-4d82-99FF-7528C755DA52")]
    public interface ISmartOSKW
    {
        ResponseAPDU DecreaseBalance(int amount);
        ResponseAPDU GetBalance();
        long GetBalanceAsLong();
        ResponseAPDU IncreaseBalance(int amount);
        ResponseAPDU ReadOwnerData(byte hi, byte low, byte len);
        ResponseAPDU SetBalance(int balance);
        ResponseAPDU WriteOwnerData(byte hi, byte low, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] toWrite);
    }
    
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7FF01006-5DF1-4131-BBE0-DB303E63A65E")]
    public class SmartOSKW : SmartOS, ISmartOSKW
    {
        public const byte USER_PIN = 0x01;
        public const byte ADMIN_PIN = 0x02;

        public const byte MODE_FORMAT_USER_PIN_ERR_COUNT = 0x86;
        public const byte MODE_FORMAT_ADMIN_PIN_ERR_COUNT = 0x87;

        public SmartOSKW(SmartCard sc) : base(sc) { }

        /// <summary>
        /// Read the application owner memory of the SmartOSKW
        /// </summary>
        /// <param name="hi">high byte of the offset</param>
        /// <param name="low">low byte of the offset</param>
        /// <param name="len">number of bytes to read</param>
        /// <returns>The response of the SmartCard</returns>
        public ResponseAPDU ReadOwnerData(byte hi, byte low, byte len)
        {
            // Same shape as SmartOSK1.ReadBinary, but with class byte 0x80, so it addresses the
            // owner area: hi and low form the offset and len is the expected length.
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xB0, hi, low, len);
            return SmartCard.Send(command_apdu);
        }

        /// <summary>
        /// Write to the application owner memory of the SmartOSKW
        /// </summary>
        /// <param name="toWrite">buffer to write</param>
        /// <returns>The response of the SmartCard</returns>
        public ResponseAPDU WriteOwnerData(byte hi, byte low, Byte[] toWrite)
        {
            // Unlike SmartOSK1.UpdateBinary, the whole buffer goes in one command without
            // splitting, and its length is cast to a single byte for Lc.
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xD6, hi, low, (byte)toWrite.Length, toWrite);
            return SmartCard.Send(command_apdu);
        }
        
        public ResponseAPDU SetBalance(int balance)
        {
            // Encodes big-endian, most significant byte first. For example, 1000 = 0x000003E8
            // becomes 00 00 03 E8, and -1 becomes FF FF FF FF in two's complement.
            byte[] data = new byte[4];
            data[0] = (byte)((balance >> 24) & 0xFF);
            data[1] = (byte)((balance >> 16) & 0xFF);
            data[2] = (byte)((balance >> 8) & 0xFF);
            data[3] = (byte)(balance & 0xFF);
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xD3, 0x00, 0x00, 0x04, data);
            return SmartCard.Send(command_apdu);
        }
        
        public ResponseAPDU GetBalance()
        {
            // An expected length of 4 asks for the four balance bytes that GetBalanceAsLong
            // reassembles.
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xB1, 0x00, 0x00, 0x04);
            return SmartCard.Send(command_apdu);
        }
		
		public long GetBalanceAsLong()
		{
			ResponseAPDU r = GetBalance();
			if(r.Success)
			{
				// Reassembles the big-endian bytes from SetBalance. For example, 00 00 03 E8 gives
				// 3·256 + 232 = 1000.
				return  r.DATA[3] + 
				        (r.DATA[2] << 8) + 
				        (r.DATA[1] << 16) + 
				        (r.DATA[0] << 24);
			}
			else
			{
				// On failure it returns the negative of SW1 plus SW2 shifted into the high byte.
				// For example, SW1 0x69 and SW2 0x82 give -(105 + 33280) = -33385.
				return -(r.SW1 + (r.SW2 << 8));
			}
		}

        /// <summary>
        /// Same four-byte big-endian encoding as SetBalance, sent with INS 0xD1; the card applies
        /// the amount to its stored balance.
        /// </summary>
        public ResponseAPDU IncreaseBalance(int amount)
        {
            byte[] data = new byte[4];
            data[0] = (byte)((amount >> 24) & 0xFF);
            data[1] = (byte)((amount >> 16) & 0xFF);
            data[2] = (byte)((amount >> 8) & 0xFF);
            data[3] = (byte)(amount & 0xFF);
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xD1, 0x00, 0x00, 0x04, data);
            return SmartCard.Send(command_apdu);
        }
        
        /// <summary>
        /// Same encoding again with INS 0xD2; it differs from IncreaseBalance only in that
        /// instruction byte.
        /// </summary>
        public ResponseAPDU DecreaseBalance(int amount)
        {
            byte[] data = new byte[4];
            data[0] = (byte)((amount >> 24) & 0xFF);
            data[1] = (byte)((amount >> 16) & 0xFF);
            data[2] = (byte)((amount >> 8) & 0xFF);
            data[3] = (byte)(amount & 0xFF);
            CommandAPDU command_apdu = new CommandAPDU(0x80, 0xD2, 0x00, 0x00, 0x04, data);
            return SmartCard.Send(command_apdu);
        }
    }
}
