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
    
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8F7C921F-686B-4f3b-866A-A41CDFC2282E")]
    public class Readers : ICollection<Reader>, IList<Reader>, IEnumerable<Reader>, IReaders
    {
        /// <summary>
        /// Readers are matched by reference in Contains, IndexOf and Remove, and by exact,
        /// case-sensitive name in FindByName.
        /// </summary>
        private List<Reader> objects;
        private bool events;

        internal Readers(){
            objects = new List<Reader>();
        }
        /// <summary>
        /// Returns the first reader with that name, or null if none matches.
        /// </summary>
        public Reader FindByName(String name)
        {
            foreach (Reader r in objects)
            {
                if (r.Name.Equals(name))
                {
                    return r;
                }
            }
            return null;
        }

        public int Count
        {
            get
            {
                return objects.Count;
            }
        }

        public void Add(Reader obj)
        {
            objects.Add(obj);
        }

        public Reader this[int idx]
        {
            get
            {
                return objects[idx];
            }
            set
            {
                objects[idx] = value;
            }
        }

        #region ICollection<Reader> Members

        void ICollection<Reader>.Clear()
        {
            objects.Clear();
        }

        bool ICollection<Reader>.Contains(Reader item)
        {
            return objects.Contains(item);
        }

        #endregion

        #region IList<Reader> Members

        int IList<Reader>.IndexOf(Reader item)
        {
            return objects.IndexOf(item);
        }

        public void Insert(int index, Reader obj)
        {
            objects.Insert(index, obj);
        }

        bool ICollection<Reader>.Remove(Reader item)
        {
            return objects.Remove(item);
        }

        void IList<Reader>.RemoveAt(int index)
        {
            objects.RemoveAt(index);
        }

        #endregion

        #region ICollection<Reader> Members

        public void CopyTo(Reader[] array, int arrayIndex)
        {
            objects.CopyTo(array, arrayIndex);
        }

        bool ICollection<Reader>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region ICollection Members

        System.Collections.Generic.IEnumerator<Reader> System.Collections.Generic.IEnumerable<Reader>.GetEnumerator()
        {
            return ((IEnumerable<Reader>)objects).GetEnumerator();
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return ((System.Collections.IEnumerable)objects).GetEnumerator();
        }

        #endregion

        #region Events
        public event SmartCardInsertedEventHandler OnSmartCardInserted;

        public bool EnableEvents
        {
            get
            {
                return events;
            }
            set
            {
                // Only a change of state acts, so setting true twice never subscribes the handler
                // twice.
                if (!events && value == true)
                {
                    events = value;
					// install event handler
					foreach (Reader r in objects)
					{
						// Handlers added to this event after events are enabled do not reach
						// readers already wired until events are turned off and on again.
						if ( OnSmartCardInserted != null )
                        {
							r.OnSmartCardInserted += OnSmartCardInserted;
                        }
                        r.EnableEvents = true;
					}
                }
                else if (events && value == false)
                {
					// remove event handler
					foreach (Reader reader in objects)
					{
						// Each reader stops its events before the handler is detached. The flag is
						// cleared only after every reader is handled.
						reader.EnableEvents = false;
						if ( OnSmartCardInserted != null )
							reader.OnSmartCardInserted -= OnSmartCardInserted;
					}
                    events = value;
                }
            }
        }
        #endregion

    }
}
