/*
 * Declares what a connected card offers: its ATR, protocol, reader and raw handle. It sends
 * command APDUs and raw control transfers, disconnects in a given mode, and waits for the card's
 * removal with or without a timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jaldelio.NSCAPI
{
    [Guid("143C07E5-ACB9-478f-8954-860AC6023009")]
    public interface ISmartCard
    {
        byte[] ATR { get; }
        int Disconnect(int mode);
        bool IsPresent { get; }
        int Protocol { get; }
        Reader Reader { get; }
        ResponseAPDU Send(CommandAPDU apdu);
        byte[] SendControl(int controlCode, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] lpInBuffer);
        int WaitForSmartCardRemoved();
        int WaitForSmartCardRemoved(int timeout);
        IntPtr CardHandle { get; set; }
    }
}
