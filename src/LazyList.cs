/*
 * Implements IList<T> over an internal List<T> that is allocated only on first use. IsInitialized
 * reports whether that allocation has happened. Any member call allocates the list, including
 * reads such as Count, Contains or enumeration. The collection and capacity constructors allocate
 * it right away.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// This represents a lazy collection interface
    /// </summary>
    public class LazyList<T> : IList<T>, ILazyCollection
    {
        private IList<T> _internalList;
        /// <summary>
        /// The getter creates an empty list on demand, so every list member works on a list that is
        /// never null.
        /// </summary>
        private IList<T> InternalList
        {
            get
            {
                if (_internalList == null)
                {
                    _internalList = new List<T>();
                }
                return _internalList;
            }
            set { _internalList = value; }
        }

        /// <summary>
        /// Check to see whether list is initialized
        /// </summary>
        public bool IsInitialized => _internalList != null;

        /// <summary>
        /// Initializes a lazy list
        /// </summary>
        public LazyList() { }

        /// <summary>
        /// Initializes a lazy list with the specified collection
        /// </summary>
        /// <param name="collection"></param>
        public LazyList(IEnumerable<T> collection)
        {
            // The items are copied into a new list, so later changes to the source do not show
            // here. A null collection makes List<T> throw ArgumentNullException.
            InternalList = new List<T>(collection);
        }

        /// <summary>
        /// Initializes a lazy list with the specified capacity
        /// </summary>
        /// <param name="capacity"></param>
        public LazyList(int capacity)
        {
            // A negative capacity makes List<T> throw ArgumentOutOfRangeException.
            InternalList = new List<T>(capacity);
        }

        public int IndexOf(T item)
        {
            return this.InternalList.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            this.InternalList.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            this.InternalList.RemoveAt(index);
        }

        public T this[int index]
        {
            get { return this.InternalList[index]; }
            set { this.InternalList[index] = value; }
        }

        public void Add(T item)
        {
            this.InternalList.Add(item);
        }

        public void Clear()
        {
            this.InternalList.Clear();
        }

        public bool Contains(T item)
        {
            return this.InternalList.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this.InternalList.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this.InternalList.Count; }
        }
        public bool IsReadOnly
        {
            // This is always false for the List<T> that backs this class.
            get { return this.InternalList.IsReadOnly; }
        }

        public bool Remove(T item)
        {
            return this.InternalList.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Changing the list during enumeration makes the List<T> enumerator throw
            // InvalidOperationException.
            return this.InternalList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.InternalList.GetEnumerator();
        }
    }
}
