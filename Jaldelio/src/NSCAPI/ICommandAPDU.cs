/*
 * Declares the settable parts of a command APDU: the CLA, INS, P1, P2 and P3 header bytes, LC, LE
 * and the DATA bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [Guid("191F962A-403E-42ba-ADED-586D94479AFF")]
    public interface ICommandAPDU
    {
        byte CLA { get; set; }
        byte[] DATA { get; set; }
        byte INS { get; set; }
        byte LC { get; set; }
        byte LE { get; set; }
        byte P1 { get; set; }
        byte P2 { get; set; }
        byte P3 { get; set; }
    }
}
