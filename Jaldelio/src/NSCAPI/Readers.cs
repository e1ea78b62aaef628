/*
 * Holds a list of Reader objects for COM clients, with lookup by name, indexing and the standard
 * list operations, and passes a smart-card-inserted event on to each reader. Handlers subscribe to
 * the collection's event without locks. Turning EnableEvents on takes a snapshot of the current
 * handlers, attaches it to each reader and enables that reader. Turning it off disables each
 * reader and detaches the same snapshot. Handlers subscribed, or readers added, while events are
 * on reach no reader until events are switched off and on again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace Jaldelio.NSCAPI
{
    [Guid("7C8953B7-A2FD-431e-A50A-9C64BC570A8A")]
    public interface IReaders
    {
        bool EnableEvents { set; get; }
        Reader FindByName(String name);
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8F7C921F-686B-4f3b-866A-A41CDFC2282E")]
    [ComVisible(true)]
    public class Readers : ICollection<Reader>, IList<Reader>, IReaders
    {
        private List<Reader> _readers;
        private bool _enableEvents;
        /// <summary>
        /// Multicast delegate built only by the event accessors below.
        /// </summary>
        private SmartCardInsertedEventHandler _onSmartCardInserted;
        /// <summary>
        /// Snapshot attached to the readers at enable time, kept so that disabling detaches exactly
        /// what was attached even if subscriptions changed in between.
        /// </summary>
        private SmartCardInsertedEventHandler _attachedHandler;

        internal Readers()
        {
            _readers = new List<Reader>();
        }

        /// <summary>
        /// Linear scan that returns the first reader whose Name is equal to name by ordinal,
        /// case-sensitive comparison, or null when there is no match.
        /// </summary>
        public Reader FindByName(string name)
        {
            foreach (Reader reader in _readers)
            {
                if (reader.Name.Equals(name))
                {
                    return reader;
                }
            }
            return null;
        }

		public int Count
		{
			get
			{
                return _readers.Count;
			}
		}

        public void Add(Reader obj)
        {
            _readers.Add(obj);
        }
		/// <summary>
		/// Indexes outside 0 to Count-1 throw ArgumentOutOfRangeException from the backing list.
		/// </summary>
		public Reader this[int idx]
		{
			get
			{
				return _readers[idx];
			}
			set
			{
				_readers[idx] = value;
			}
		}

        #region Interface Implementations
        void ICollection<Reader>.Clear()
        {
            _readers.Clear();
        }
        bool ICollection<Reader>.Contains(Reader item)
        {
            return _readers.Contains(item);
        }
        int IList<Reader>.IndexOf(Reader item)
        {
            return _readers.IndexOf(item);
        }
        public void Insert(int index, Reader obj)
        {
            _readers.Insert(index, obj);
        }
        bool ICollection<Reader>.Remove(Reader item)
        {
            return _readers.Remove(item);
        }
        void IList<Reader>.RemoveAt(int index)
        {
            _readers.RemoveAt(index);
        }
        public void CopyTo(Reader[] array, int arrayIndex)
        {
            _readers.CopyTo(array, arrayIndex);
        }
        bool ICollection<Reader>.IsReadOnly
        {
            get { return false; }
        }
        IEnumerator<Reader> IEnumerable<Reader>.GetEnumerator()
        {
            return _readers.GetEnumerator();
        }
        /// <summary>
        /// Changing the list while an enumeration is in progress makes the enumerator throw
        /// InvalidOperationException on its next move.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return ((System.Collections.IEnumerable)_readers).GetEnumerator();
        }
        #endregion

        public event SmartCardInsertedEventHandler OnSmartCardInserted
        {
            add
            {
                SmartCardInsertedEventHandler newHandler;
                SmartCardInsertedEventHandler oldHandler;
                // Delegates are immutable, so the combined handler is published only if the field
                // still holds the value it was built from; if another thread changed it first, the
                // loop retries with the fresh value and no subscription is lost.
                do
                {
                    oldHandler = _onSmartCardInserted;
                    newHandler = (SmartCardInsertedEventHandler)System.Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _onSmartCardInserted, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                SmartCardInsertedEventHandler newHandler;
                SmartCardInsertedEventHandler oldHandler;
                do
                {
                    oldHandler = _onSmartCardInserted;
                    // Removing a handler that is not subscribed leaves the delegate unchanged, and
                    // removing the last one leaves the field null.
                    newHandler = (SmartCardInsertedEventHandler)System.Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _onSmartCardInserted, newHandler, oldHandler) != oldHandler);
            }
        }

		public bool EnableEvents
		{
			get
			{
				return _enableEvents;
			}
			set
			{
                // Only an actual change of state does anything, so setting true twice does not
                // attach the handler to a reader twice.
                if (!_enableEvents && value)
                {
                    _enableEvents = value;
                    _attachedHandler = _onSmartCardInserted;
                    foreach (Reader reader in _readers)
                    {
                        // A null snapshot means there were no subscribers, but each reader is
                        // still enabled.
                        if (_attachedHandler != null)
                        {
                            reader.OnSmartCardInserted += _attachedHandler;
                        }
                        reader.EnableEvents = true;
                    }
                }
                else if (_enableEvents && !value)
                {
                    foreach (Reader reader in _readers)
                    {
                        // Each reader stops raising before the handler attached at enable time is
                        // detached from it; the flag is cleared only after every reader is done.
                        reader.EnableEvents = false;
                        if (_attachedHandler != null )
                        {
                            reader.OnSmartCardInserted -= _attachedHandler;
                        }
                    }
                    _enableEvents = value;
                }
			}
		}
    }
}
