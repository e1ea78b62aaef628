/*
 * Declares the card operating system command set: changing and verifying PINs, selecting files,
 * and reading and updating binary data. Each command returns the card's ResponseAPDU. The
 * SmartCard property is settable, so the card can be swapped.
 */
using System;
using Jaldelio.NSCAPI;
using System.Runtime.InteropServices;

namespace Jaldelio.NCardOSAPI
{
    [Guid("2F9F367C-0909-4f06-95A9-07B120A8A99C")]
    public interface ICardOS
    {
        ResponseAPDU ChangeReferenceData(byte id, String pin);
        ResponseAPDU ChangeReferenceData(byte id, String oldpin, String newpin);
        byte[] ReadBinary(int toRead);
        ResponseAPDU ReadBinary(byte hi, byte low, byte len);
        ResponseAPDU SelectFile(byte mode, String path);
        /// <summary>
        /// When called through interop, the In and LPArray marshalling passes toWrite as a C-style
        /// array pointer. Data goes in only; nothing is copied back.
        /// </summary>
        ResponseAPDU UpdateBinary(byte hi, byte low, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] toWrite, Int16 offset, byte len);
        ResponseAPDU UpdateBinary(Int16 hi, Int16 low, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] toWrite);
        ResponseAPDU VerifyPIN(byte id, String pin);
        SmartCard SmartCard { get; set; }
    }
}
