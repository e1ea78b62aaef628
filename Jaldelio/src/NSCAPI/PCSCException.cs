using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [Guid("CAFD90DA-069D-475A-BC10-5F8229A3974A")]
    public interface IPCSCException
    {
        int ErrorCode { get; }
    }

    /// <summary>
    /// A PC/SC call or a card command that failed, with its error code or status word.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("FFF6A17C-84D9-4D87-98E8-F0EBBA4B991A")]
    public class PCSCException : Exception, IPCSCException
    {
        public PCSCException(int errorCode) : base(String.Format("PC/SC error 0x{0:X8}", errorCode))
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
