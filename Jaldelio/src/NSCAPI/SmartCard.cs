using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("4A03DE3D-23B5-4924-BEEB-655B2507451E")]
    public class SmartCard : ISmartCard
    {
        private Reader _reader;
        private int _protocol;
        private byte[] _atr = new byte[33];

        /// <summary>
        /// A card connected in the reader with the given handle and active protocol.
        /// </summary>
        internal SmartCard(Reader reader, IntPtr handle, int protocol)
        {
            _reader = reader;
            _protocol = protocol;
            CardHandle = handle;
            int atrLength = Status(_atr);
            Array.Resize(ref _atr, atrLength);
        }

        public byte[] ATR { get { return _atr; } }
        public int Protocol { get { return _protocol; } }
        public Reader Reader { get { return _reader; } }
        public IntPtr CardHandle { get; set; }
        public bool IsPresent { get { return Status(null) >= 0; } }

        /// <summary>
        /// Reads the ATR into atr where given: returns its length, or the PC/SC code of a failure.
        /// </summary>
        private int Status(byte[] atr)
        {
            IntPtr namesLength = IntPtr.Zero, state, protocol;
            IntPtr atrLength = (IntPtr)(atr == null ? 0 : atr.Length);
            int result = PCSC.SCardStatus(CardHandle, null, ref namesLength, out state, out protocol, atr, ref atrLength);
            return result != 0 ? result : (int)atrLength;
        }

        /// <summary>
        /// Transmits the command and returns the card's answer; a failure throws PCSCException.
        /// </summary>
        public ResponseAPDU Send(CommandAPDU apdu)
        {
            byte[] command = apdu.ToArray();
            byte[] response = new byte[258];
            IntPtr length = (IntPtr)response.Length;
            PCSC.IoRequest request = new PCSC.IoRequest { Protocol = (IntPtr)_protocol, PciLength = (IntPtr)16 };
            PCSC.Check(PCSC.SCardTransmit(CardHandle, ref request, command, (IntPtr)command.Length, IntPtr.Zero, response, ref length));
            Array.Resize(ref response, (int)length);
            return new ResponseAPDU(response);
        }

        /// <summary>
        /// Sends a control code to the reader and returns its answer; a failure throws PCSCException.
        /// </summary>
        public byte[] SendControl(int controlCode, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] lpInBuffer)
        {
            byte[] answer = new byte[258];
            IntPtr length;
            PCSC.Check(PCSC.SCardControl(CardHandle, (IntPtr)controlCode, lpInBuffer, (IntPtr)lpInBuffer.Length, answer, (IntPtr)answer.Length, out length));
            Array.Resize(ref answer, (int)length);
            return answer;
        }

        public int Disconnect(int mode)
        {
            return PCSC.SCardDisconnect(CardHandle, (IntPtr)mode);
        }

        public int WaitForSmartCardRemoved()
        {
            return _reader.WaitForSmartCardRemoved();
        }

        public int WaitForSmartCardRemoved(int timeout)
        {
            return _reader.WaitForSmartCardRemoved(timeout);
        }
    }
}
