using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("9FF02A3A-154C-403C-8434-29ED2C5E91FA")]
    public class SmartCardManager : ISmartCardManager
    {
        private IntPtr _context;
        private Readers _readers = new Readers();

        /// <summary>
        /// Establishes a PC/SC context and lists its readers; a failure throws PCSCException.
        /// </summary>
        public SmartCardManager()
        {
            _context = PCSC.Establish();
            foreach (String name in PCSC.ListReaders(_context))
            {
                _readers.Add(new Reader(_context, name));
            }
        }

        public Readers Readers { get { return _readers; } }

        public SmartCard WaitForSmartCardInserted()
        {
            return WaitForSmartCardInserted(-1);
        }

        /// <summary>
        /// Connects to the card of the first reader that holds one, or returns null on timeout.
        /// </summary>
        public SmartCard WaitForSmartCardInserted(Int32 timeout)
        {
            String[] names = new String[_readers.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = _readers[i].Name;
            }
            int index = PCSC.WaitFor(names, true, timeout);
            return index < 0 ? null : _readers[index].Connect();
        }

        public void Dispose()
        {
            PCSC.SCardReleaseContext(_context);
        }
    }
}
