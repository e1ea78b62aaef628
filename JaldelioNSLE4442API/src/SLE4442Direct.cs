/*
 * Declares static platform-invoke entry points into the native SLE4442Lib.DLL, so managed code can
 * load the library, pick a reader, and read, write and unlock card memory. Each entry returns an
 * int status, and the wrapper in this namespace treats zero as success. That wrapper calls OpenLib
 * before Connect, and Disconnect before CloseLib.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSLE4442API
{
	public class SLE4442Direct
	{
		[DllImport("SLE4442Lib.DLL")]
		public static extern int OpenLib();

		[DllImport("SLE4442Lib.DLL")]
		public static extern int CloseLib();

        [DllImport("SLE4442Lib.DLL", CharSet = CharSet.Ansi)]
		public static extern int GetReaderList(ref IntPtr pmszReaders, ref int pcchReaders);

        [DllImport("SLE4442Lib.DLL")]
		public static extern int Connect(String szReader);

		[DllImport("SLE4442Lib.DLL")]
		public static extern int Disconnect();

		/// <summary>
		/// The length is passed by reference, so the library can write a count back into it; the
		/// caller must allocate a buffer with room for len bytes.
		/// </summary>
		[DllImport("SLE4442Lib.DLL")]
		public static extern int ReadMainMemory(byte[] buffer, int offset, ref int len);
		
		[DllImport("SLE4442Lib.DLL")]
		public static extern int UpdateMainMemory(byte[] buffer, int offset, int nLen);

		[DllImport("SLE4442Lib.DLL")]
		public static extern int ReadProtectionMemoryBits(byte[] buffer, int offset, ref int len);

		[DllImport("SLE4442Lib.DLL")]
		public static extern int WriteProtectionMemoryBits(byte[] buffer, int offset, int nLen);

		[DllImport("SLE4442Lib.DLL")]
		public static extern int VerifyPIN(byte[] pin, int nLen);

		[DllImport("SLE4442Lib.DLL")]
        public static extern int ChangePIN(byte[] oldpin, int oldLen, byte[] newpin, int newLen);

		[DllImport("SLE4442Lib.DLL")]
		public static extern int GetPINRetryCounter(ref byte counter);

		[DllImport("SLE4442Lib.DLL")]
        public static extern int GetCardType(ref byte type);

        [DllImport("SLE4442Lib.DLL")]
        public static extern int WaitForSmartCardInserted(String szReader, int timeout);

        [DllImport("SLE4442Lib.DLL")]
        public static extern int WaitForSmartCardRemoved(String szReader, int timeout);

        [DllImport("SLE4442Lib.DLL")]
        public static extern int CancelWaiting();

		/// <summary>
		/// The private constructor keeps this class a holder of static declarations only.
		/// </summary>
		private SLE4442Direct() {}
	}
}
