using System;
using System.Text;
using Jaldelio.NSCAPI;
using System.Runtime.InteropServices;

namespace Jaldelio.SmartOSAPI
{
    [Guid("B59FDC65-6F1C-47fe-A05D-24159AC2ED82")]
    public interface ISmartOS
    {
        ResponseAPDU ChangeReferenceData(byte id, String pin);
        ResponseAPDU Format(String key);
        ResponseAPDU GetData(byte mode);
        SmartCard SmartCard { get; set; }
        ResponseAPDU VerifyPIN(byte id, String pin);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("F9891053-A417-4bbf-8CAB-69C824936829")]
	public class SmartOS : ISmartOS
    {
		public const byte MODE_CARDINFO = 0x80;
        public const byte MODE_CARDID = 0x81;
		public const byte MODE_CARDLIFECYCLE = 0x83;
		public const byte MODE_FORMAT_KEY_ERR_COUNT = 0x85;
		
		public const byte LIFECYCLE_UNFORMATTED = 0x10;
		public const byte LIFECYCLE_FORMATTED = 0x20;
		
		/// <summary>
		/// Every command goes through this card; it must be set before any method is called, or
		/// Send fails on null.
		/// </summary>
		private SmartCard _SC;
		
        public SmartOS(SmartCard sc)
        {
			_SC = sc;
        }

		public SmartCard SmartCard
		{
			get { return _SC;}
			set { _SC = value; }
		}
		
		/// <summary>
		/// Format the SmartOS
		/// </summary>
		/// <param name="key">Formatting Key</param>
		/// <returns>The response of the SmartCard</returns>
		public ResponseAPDU Format(String key)
		{
			// Lc is fixed at 0x0a (10) whatever the key length, so the key is expected to encode
			// to exactly 10 ASCII bytes.
			CommandAPDU command_apdu = new CommandAPDU(0xC0,0x41,0x00,0x00,0x0a,
                                        System.Text.Encoding.ASCII.GetBytes(key), 0x00);
			return _SC.Send(command_apdu);
		}
		
		/// <summary>
		/// Get specific information on the SmartOS
		/// </summary>
		/// <param name="mode">Kind of information to get</param>
		/// <returns>The response of the SmartCard</returns>
		public ResponseAPDU GetData(byte mode)
		{
			// P2 carries the requested mode (one of the MODE_ constants) and Le 0x7F asks for up
			// to 127 bytes back.
			CommandAPDU command_apdu = new CommandAPDU(0x00, 0xCA, 0x00, mode, 0x7F);
			return _SC.Send(command_apdu);
		}
		
		/// <summary>
		/// Verify a PIN on a SmartOS
		/// </summary>
		/// <param name="id">Id of the PIN</param>
		/// <param name="pin">PIN</param>
		/// <returns>The response of the SmartCard</returns>
		public ResponseAPDU VerifyPIN(byte id, String pin)
		{
			// The PIN is right-padded with ASCII '0' to at least 8 characters, so "1234" goes out
			// as "12340000" with Lc 8. Longer PINs are sent unpadded and Lc takes their length.
			while (pin.Length < 8)
			{
				pin += "0";
			}
			CommandAPDU command_apdu = new CommandAPDU(0x00,0x20,0x00,id,
                    (byte)pin.Length,System.Text.Encoding.ASCII.GetBytes(pin));
			return _SC.Send(command_apdu);
		}
		
		/// <summary>
        /// Change a PIN
        /// </summary>
        /// <param name="id">Id of the PIN used for the APDU</param>
        /// <param name="pin">PIN</param>
        /// <returns>Response of the SmartCard</returns>
        public ResponseAPDU ChangeReferenceData(byte id, String pin)
        {
            // Padding matches VerifyPIN, so a PIN set here verifies with the same short string
            // later.
            while (pin.Length < 8)
            {
                pin += "0";
            }
            CommandAPDU command_apdu = new CommandAPDU(0x00,0x24,0x00, id,
                    (byte)pin.Length,System.Text.Encoding.ASCII.GetBytes(pin));
            return _SC.Send(command_apdu);
        }
    }
}
