using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Jaldelio.NSCAPI
{
    /// <summary>
    /// The PC/SC calls of pcsc-lite. Its DWORDs, contexts and handles are 8 bytes on 64-bit Linux,
    /// so they pass as IntPtr; a LONG result holds its code in the low 32 bits.
    /// </summary>
    internal static class PCSC
    {
        private const string Lib = "libpcsclite.so.1";

        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_PROTOCOL_T0 = 1;
        public const int SCARD_PROTOCOL_T1 = 2;
        public const int SCARD_STATE_PRESENT = 0x20;
        public const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);
        public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);

        [StructLayout(LayoutKind.Sequential, Size = 80)]
        public struct ReaderState
        {
            public string Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] Atr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IoRequest
        {
            public IntPtr Protocol;
            public IntPtr PciLength;
        }

        [DllImport(Lib)]
        public static extern int SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Lib)]
        public static extern int SCardReleaseContext(IntPtr context);

        [DllImport(Lib)]
        private static extern int SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr length);

        [DllImport(Lib)]
        public static extern int SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, out IntPtr protocol);

        [DllImport(Lib)]
        public static extern int SCardDisconnect(IntPtr card, IntPtr disposition);

        [DllImport(Lib)]
        public static extern int SCardStatus(IntPtr card, byte[] names, ref IntPtr namesLength, out IntPtr state, out IntPtr protocol, byte[] atr, ref IntPtr atrLength);

        [DllImport(Lib)]
        public static extern int SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, IntPtr sendLength, IntPtr recvPci, byte[] recv, ref IntPtr recvLength);

        [DllImport(Lib)]
        public static extern int SCardControl(IntPtr card, IntPtr code, byte[] send, IntPtr sendLength, byte[] recv, IntPtr recvSize, out IntPtr recvLength);

        [DllImport(Lib)]
        private static extern int SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);

        [DllImport(Lib)]
        public static extern int SCardCancel(IntPtr context);

        /// <summary>
        /// A system context; a failure throws PCSCException.
        /// </summary>
        public static IntPtr Establish()
        {
            IntPtr context;
            Check(SCardEstablishContext((IntPtr)2, IntPtr.Zero, IntPtr.Zero, out context));
            return context;
        }

        public static void Check(int result)
        {
            if (result != 0) throw new PCSCException(result);
        }

        /// <summary>
        /// The reader names, none where no reader is there.
        /// </summary>
        public static List<string> ListReaders(IntPtr context)
        {
            List<string> names = new List<string>();
            IntPtr length = IntPtr.Zero;
            if (SCardListReaders(context, null, null, ref length) != 0) return names;
            byte[] buffer = new byte[(int)length];
            if (SCardListReaders(context, null, buffer, ref length) != 0) return names;
            foreach (string name in Encoding.UTF8.GetString(buffer).Split('\0'))
            {
                if (name.Length > 0) names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// The state bits of a reader now.
        /// </summary>
        public static int State(IntPtr context, string reader)
        {
            ReaderState[] states = { new ReaderState { Reader = reader } };
            SCardGetStatusChange(context, IntPtr.Zero, states, (IntPtr)1);
            return (int)states[0].EventState;
        }

        /// <summary>
        /// Waits, on a context of its own, until one of the readers holds a card (present) or
        /// holds none: returns its index, or the PC/SC code (negative) of the failure or timeout.
        /// </summary>
        public static int WaitFor(string[] readers, bool present, int timeout)
        {
            IntPtr context = Establish();
            int result = WaitFor(context, readers, present, timeout);
            SCardReleaseContext(context);
            return result;
        }

        /// <summary>
        /// As WaitFor above, on the given context, so that SCardCancel on it ends the wait.
        /// A negative timeout waits for ever.
        /// </summary>
        public static int WaitFor(IntPtr context, string[] readers, bool present, int timeout)
        {
            // pcsc-lite answers a wait on no reader at once, so the loop below would never end.
            if (readers.Length == 0) return SCARD_E_NO_READERS_AVAILABLE;
            ReaderState[] states = new ReaderState[readers.Length];
            for (int i = 0; i < readers.Length; i++)
            {
                states[i].Reader = readers[i];
            }
            long deadline = Environment.TickCount64 + timeout;
            while (true)
            {
                long left = timeout < 0 ? uint.MaxValue : Math.Max(0, deadline - Environment.TickCount64);
                int result = SCardGetStatusChange(context, (IntPtr)left, states, (IntPtr)states.Length);
                if (result != 0) return result;
                for (int i = 0; i < states.Length; i++)
                {
                    if ((((int)states[i].EventState & SCARD_STATE_PRESENT) != 0) == present) return i;
                    states[i].CurrentState = states[i].EventState;
                }
            }
        }
    }
}
