/*
 * Wraps one named PC/SC reader that lives on a context handed in by its manager. Its state is
 * queried live on each access, and Connect records the card it opens as SmartCard. The blocking
 * waits return 0 on success or a negative code. Setting EnableEvents to true establishes a second
 * context, samples whether a card is present and starts a background watcher. The watcher waits
 * for the opposite state and raises the insert and remove events. Setting it to false undoes those
 * steps in reverse: it clears the flag, cancels the pending wait, joins the thread and releases
 * that context.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jaldelio.NSCAPI
{
    [Guid("50E63BE0-1F8A-4b20-906F-AB51B00F0A32")]
    public interface IReader
    {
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
    public delegate void SmartCardInsertedEventHandler(Reader reader);
    public delegate void SmartCardRemovedEventHandler(Reader reader);
    #endregion

    /// <summary>
    /// Exposes the class to COM with a dual class interface generated from its public members.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("40B58606-5BC6-4BAC-BA2F-5819A8823411")]
    public class Reader : IReader
    {
        /// <summary>
        /// Comes from the manager; Reader uses it for state queries and connects but never releases
        /// it.
        /// </summary>
        private IntPtr _context;
        private String _name;
        private SmartCard _smartCard;
        /// <summary>
        /// Owned by the reader only while events are enabled. The watcher's waits run on it, so
        /// cancelling it does not disturb waits on _context.
        /// </summary>
        private IntPtr _eventContext;
        private System.Threading.Thread _watch;
        /// <summary>
        /// Volatile so that the watcher thread sees the false written by the EnableEvents setter on
        /// another thread.
        /// </summary>
        private volatile bool _events;

        public event SmartCardInsertedEventHandler OnSmartCardInserted;
        public event SmartCardRemovedEventHandler OnSmartCardRemoved;

        /// <summary>
        /// A reader on the PC/SC context of its SmartCardManager.
        /// </summary>
        internal Reader(IntPtr context, String name)
        {
            _context = context;
            _name = name;
        }

        public String Name { get { return _name; } }
        public SmartCard SmartCard { get { return _smartCard; } }
        public int State { get { return PCSC.State(_context, _name); } }
        public bool IsSmartCardPresent { get { return (State & PCSC.SCARD_STATE_PRESENT) != 0; } }

        public SmartCard Connect()
        {
            return Connect(PCSC.SCARD_SHARE_SHARED);
        }

        public SmartCard Connect(int sharedMode)
        {
            // Offering both protocols lets the reader settle on T=0 or T=1; the chosen protocol
            // comes back from SCardConnect.
            return Connect(sharedMode, PCSC.SCARD_PROTOCOL_T0 | PCSC.SCARD_PROTOCOL_T1);
        }

        /// <summary>
        /// Connects to the card in this reader; a failure throws PCSCException with its code.
        /// </summary>
        public SmartCard Connect(int sharedMode, int desiredProtocol)
        {
            IntPtr card, protocol;
            PCSC.Check(PCSC.SCardConnect(_context, _name, (IntPtr)sharedMode, (IntPtr)desiredProtocol, out card, out protocol));
            // Replaces any earlier SmartCard object; the earlier one is not disconnected here.
            _smartCard = new SmartCard(this, card, (int)protocol);
            return _smartCard;
        }

        public int WaitForSmartCardInserted()
        {
            return WaitForSmartCardInserted(-1);
        }

        public int WaitForSmartCardInserted(int timeout)
        {
            // Math.Min folds any non-negative result to 0 and keeps error codes. For example, 3
            // gives 0 and -5 gives -5.
            return Math.Min(0, PCSC.WaitFor(new String[] { _name }, true, timeout));
        }

        public int WaitForSmartCardRemoved()
        {
            return WaitForSmartCardRemoved(-1);
        }

        public int WaitForSmartCardRemoved(int timeout)
        {
            return Math.Min(0, PCSC.WaitFor(new String[] { _name }, false, timeout));
        }

        /// <summary>
        /// While true, a thread on a context of its own watches the reader and raises
        /// OnSmartCardInserted and OnSmartCardRemoved.
        /// </summary>
        public bool EnableEvents
        {
            get { return _events; }
            set
            {
                if (value && !_events)
                {
                    _eventContext = PCSC.Establish();
                    // Presence is sampled before the thread starts, so the watcher's first wait is
                    // for the opposite of the state at that moment.
                    bool present = IsSmartCardPresent;
                    _events = true;
                    _watch = new System.Threading.Thread(() => Watch(present));
                    _watch.IsBackground = true;
                    _watch.Start();
                }
                else if (!value && _events)
                {
                    _events = false;
                    // Cancels the wait in progress on the event context, so Join does not sit out
                    // the rest of a one-second wait. The context must be released only after Join,
                    // because releasing it earlier would pull it from under a running wait.
                    PCSC.SCardCancel(_eventContext);
                    _watch.Join();
                    PCSC.SCardReleaseContext(_eventContext);
                }
            }
        }

        private void Watch(bool present)
        {
            while (_events)
            {
                // A bounded wait, so that a cancel that comes between two waits is not missed.
                int result = PCSC.WaitFor(_eventContext, new String[] { _name }, !present, 1000);
                // A timeout only loops back, so the _events flag is rechecked about once a second.
                if (result == PCSC.SCARD_E_TIMEOUT) continue;
                // Any other negative result, including the one a cancel causes, ends the watcher.
                if (result < 0) return;
                // A non-negative result means the awaited change happened. Flipping the flag makes
                // the next wait look for the reverse change, and the handlers run on this watcher
                // thread.
                present = !present;
                if (present && OnSmartCardInserted != null) OnSmartCardInserted(this);
                if (!present && OnSmartCardRemoved != null) OnSmartCardRemoved(this);
            }
        }
    }
}
