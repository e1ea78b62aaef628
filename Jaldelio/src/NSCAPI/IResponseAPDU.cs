/*
 * Declares a read-only view of a card reply: its data bytes, a success flag, and the status words
 * SW1, SW2 and their combined SW1SW2.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [Guid("53A0618C-3008-4931-9F43-E978222D1F66")]
    public interface IResponseAPDU
    {
        Byte[] DATA { get; }
        bool Success { get; }
        byte SW1 { get; }
        short SW1SW2 { get; }
        byte SW2 { get; }
    }
}
