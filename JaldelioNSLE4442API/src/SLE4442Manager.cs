/*
 * Exposes an SLE4442 card to COM clients through an interface and a class that forward each call
 * to the static native declarations in SLE4442Direct. A session runs Connect, which loads the
 * library and then opens the named reader, then reads, writes and PIN calls, then Disconnect,
 * which closes the card link and unloads the library. Reads and the counter queries turn a nonzero
 * status into a PCSCException, while connect, PIN and write calls return the status to the caller.
 */
using System;
using System.Runtime.InteropServices;
using Jaldelio.NSCAPI;

namespace Jaldelio.NSLE4442API
{
	[Guid("A2BEE760-011E-47d2-BAC4-3F260B23757A")]
	public interface ISLE4442
	{
		int Connect(Reader reader);
		int Disconnect();
		Reader Reader {get; set;}
		int ChangePIN([In][MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] oldpin, [In][MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] newpin);
		byte[] ReadMainMemory(int offset, int bytesToRead);
		byte[] ReadProtectionMemoryBits(int offset, int bytesToRead);
		int UpdateMainMemory([In][MarshalAs(UnmanagedType.LPArray, SizeConst=0)] byte[] bytesToWrite, int offset, int len);
		int VerifyPIN([In][MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] pin);
		int WriteProtectionMemoryBits([In][MarshalAs(UnmanagedType.LPArray, SizeConst=0)] byte[] bytesToWrite, int offset, int len);
		int GetPINRetryCounter();
		int GetCardType();
	}
	

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
    [Guid("612429BD-BEEB-45bc-8C56-07B8E8C59EF6")]
	public class SLE4442 : ISLE4442
	{
        [DllImport("SLE4442Lib.DLL", CharSet=CharSet.Ansi)]
        private static extern int SetCardHandle(int hdl, string atr);

		private Jaldelio.NSCAPI.Reader _reader;
		
		public SLE4442(){}

		public Reader Reader {get {return _reader;} set { _reader = value; }}

		public int Connect(Reader reader)
		{
			// If loading the library fails, its nonzero status is returned and no reader
			// connection is attempted; a null reader throws only after the library has been
			// opened.
			int nRet = SLE4442Direct.OpenLib();
			if (nRet != 0) return nRet;

			return SLE4442Direct.Connect(reader.Name);
		}

		public int Disconnect()
		{
			// The status from Disconnect is discarded, so the library is closed even when
			// disconnecting fails, and only CloseLib's status reaches the caller.
			SLE4442Direct.Disconnect();
			return (SLE4442Direct.CloseLib());
		}

		public int VerifyPIN([In, MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] pin)
		{
			// The length sent is the array's own length, so a null pin throws
			// NullReferenceException before the native call.
			return (SLE4442Direct.VerifyPIN(pin, pin.Length));
		}

		public int ChangePIN([In, MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] oldpin, [In, MarshalAs(UnmanagedType.LPArray, SizeConst=3)] byte[] newpin)
		{
			return (SLE4442Direct.ChangePIN(oldpin, oldpin.Length, newpin, newpin.Length));
		}

		public byte[] ReadMainMemory(int offset, int bytesToRead)
		{
			// The buffer is sized to the request and returned whole, even if the library writes a
			// smaller count back through bytesToRead; a negative count makes the allocation throw
			// OverflowException.
			byte[] data = new byte[bytesToRead];
			int ret = SLE4442Direct.ReadMainMemory(data, offset, ref bytesToRead);
			if (ret != 0) throw new PCSCException(ret);
			return data;
		}

		public byte[] ReadProtectionMemoryBits(int offset, int bytesToRead)
		{
			byte[] data = new byte[bytesToRead];
			int ret = SLE4442Direct.ReadProtectionMemoryBits(data, offset, ref bytesToRead);
			if (ret != 0) throw new PCSCException(ret);
			return data;
		}

		public int UpdateMainMemory([In, MarshalAs(UnmanagedType.LPArray, SizeConst=0)] byte[] bytesToWrite, int offset, int len)
		{
			// Unlike the reads, a failed write returns its status rather than throwing.
			return (SLE4442Direct.UpdateMainMemory(bytesToWrite, offset, len));
		}

		public int WriteProtectionMemoryBits([In, MarshalAs(UnmanagedType.LPArray, SizeConst=0)] byte[] bytesToWrite, int offset, int len)
		{
			return (SLE4442Direct.WriteProtectionMemoryBits(bytesToWrite, offset, len));
		}

		public int GetPINRetryCounter()
		{
			byte passwordCounter = 0;
			// A failed call throws its code, as the reads do, rather than return 0 as if no tries
			// were left.
			int ret = SLE4442Direct.GetPINRetryCounter(ref passwordCounter);
			if (ret != 0) throw new PCSCException(ret);
			return passwordCounter;
		}

		public int GetCardType()
		{
			byte cardType = 0;
			// A failed call throws its code here too.
			int ret = SLE4442Direct.GetCardType(ref cardType);
			if (ret != 0) throw new PCSCException(ret);
			return cardType;
		}

		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
		}

		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
		}
	}
}
