using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jaldelio.NSCAPI
{
    [Guid("50E63BE0-1F8A-4b20-906F-AB51B00F0A32")]
    public interface IReader
    {
        /// <summary>
        /// The overloads without arguments fall back to default sharing and protocol choices.
        /// </summary>
        SmartCard Connect();
        SmartCard Connect(int sharedMode);
        SmartCard Connect(int sharedMode, int desiredProtocol);
        bool EnableEvents { get; set; }
        bool IsSmartCardPresent { get; }
        String Name { get; }
        SmartCard SmartCard { get; }
        int State { get; }
        int WaitForSmartCardInserted();
        int WaitForSmartCardInserted(int timeout);
        int WaitForSmartCardRemoved();
        int WaitForSmartCardRemoved(int timeout);
    }
   
    #region Event Handler Declarations
    /// <summary>
    /// Both handlers receive the reader whose card state changed.
    /// </summary>
    public delegate void SmartCardInsertedEventHandler(Reader reader);
    public delegate void SmartCardRemovedEventHandler(Reader reader);
    #endregion
}
