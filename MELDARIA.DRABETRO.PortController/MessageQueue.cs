/*
 * Wraps a ConcurrentQueue as a first-in, first-out message buffer whose reads return default(T)
 * instead of failing when it is empty. Add and the two rebuilders, Get(int) and Remove, share one
 * lock, so an item added while a rebuilt queue is being swapped in lands in the new queue.
 * Get(int) and ToArray remove what they return. Peek, Get, Clear and Contains run without the
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MELDARIA.DRABETRO.PortController
{
    public class MessageQueue<T>
    {
        /// <summary>
        /// Replaced wholesale by Get(int) and Remove, so code must reach items through this field
        /// each time rather than keep a reference to an older queue.
        /// </summary>
        protected ConcurrentQueue<T> _items;
        // Held by Add and by every method that swaps in a rebuilt queue, so no add is lost.
        private readonly object _lockSwap = new object();

        #region Constructor

        public MessageQueue()
        {
            _items = new ConcurrentQueue<T>();
        }

        /// <summary>
        /// Copies the other queue's items in order into a fresh queue; the source is read, not
        /// drained.
        /// </summary>
        public MessageQueue(MessageQueue<T> collection)
        {
            _items = new ConcurrentQueue<T>();
            foreach (T item in collection._items)
            {
                _items.Enqueue(item);
            }
        }

        #endregion

        #region ReadOnly Property

        public bool IsEmpty
        {
            get { return _items.IsEmpty; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        #endregion

        #region Add

        /// <summary>
        /// Returns the count taken under the lock just after this item went in, so the first Add to
        /// an empty queue with no concurrent readers returns 1.
        /// </summary>
        public int Add(T item)
        {
            lock (_lockSwap)
            {
                _items.Enqueue(item);
                return _items.Count;
            }
        }

        /// <summary>
        /// Adds items one by one through Add and returns the count after the last one: 3 items onto
        /// a queue of 2 gives 5. An empty array returns -1, as does a null array, whose enumeration
        /// throws into the catch. Items added before an exception stay queued.
        /// </summary>
        public int AddArray(T[] array)
        {
            int n = -1;
            try
            {
                foreach (T item in array)
                {
                    n = Add(item);
                }
            }
            catch (Exception ex)
            {
                n = -1;
            }
            return n;
        }
        #endregion

        #region Get, Peek

        /// <summary>
        /// Looks at the head without removing it. An empty queue yields default(T), so for value
        /// types an empty queue cannot be told from a stored default value.
        /// </summary>
        public T Peek()
        {
            T item = default(T);
            try
            {
                if (!_items.TryPeek(out item))
                {
                    item = default(T);
                }
            }
            catch (Exception ex)
            {

                item = default(T);
            }
            return item;
        }

        /// <summary>
        /// Removes and returns the head, or default(T) when empty; Get(int) and ToArray build on
        /// this.
        /// </summary>
        public T Get()
        {
            T item = default(T);

            try
            {
                if (!_items.TryDequeue(out item))
                {
                    item = default(T);
                }
            }
            catch (Exception ex)
            {
                item = default(T);
            }
            return item;
        }

        /// <summary>
        /// Takes out the item at position index by draining the first Count items into a new queue,
        /// then swapping that queue in. Example: with queue A,B,C and index 1, it returns B and
        /// leaves A,C. A negative index, or one at or past Count, returns default(T) and changes
        /// nothing.
        /// </summary>
        public T Get(int index)
        {
            T item = default(T);

            try
            {
                lock (_lockSwap)
                {
                    // The count is read once inside the lock, so the loop below drains exactly
                    // that many items while Add is held off.
                    int qCnt = _items.Count;

                    if (index >= 0 && index < qCnt)
                    {
                        ConcurrentQueue<T> newQueue = new ConcurrentQueue<T>();
                        T peekItem = default(T);

                        for (int i = 0; i < qCnt; i++)
                        {
                            // Each pass dequeues the current head, so after qCnt passes the old
                            // queue has been walked end to end.
                            peekItem = Get();
                            if (i == index)
                            {
                                item = peekItem;
                            }
                            else
                            {
                                newQueue.Enqueue(peekItem);
                            }
                        }

                        // The swap happens inside the lock, so an Add waiting on it enqueues into
                        // newQueue and is not lost.
                        _items = newQueue;
                    }
                }
            }
            catch (Exception ex)
            {
                item = default(T);
            }
            return item;
        }

        /// <summary>
        /// Unlike Get(), this reports emptiness through the return value. The loop retries when
        /// another consumer empties the queue between the IsEmpty check and TryDequeue. It ends
        /// with false and default(T) once the queue is empty.
        /// </summary>
        public bool Get(out T result)
        {
            while(!IsEmpty)
            {
                if (_items.TryDequeue(out result))
                {
                    return true;
                }
            }
            result = default(T);
            return false;
        }

        public T[] ToArray()
        {
            return ToArray(-1);
        }

        /// <summary>
        /// Drains up to sizeMAX items from the head, and a zero, negative or too large limit means
        /// all of them. With 5 items, sizeMAX 3 returns the first three and leaves two, while
        /// sizeMAX 0 or 9 returns all five. If another consumer takes items meanwhile, the trailing
        /// slots hold default(T).
        /// </summary>
        public T[] ToArray(int sizeMAX)
        {
            if (sizeMAX <= 0 || sizeMAX > _items.Count)
            {
                sizeMAX = _items.Count;
            }

            T[] tArray = new T[sizeMAX];

            for (int i = 0; i < sizeMAX; i++)
            {
                tArray[i] = Get();
            }

            return tArray;
        }

        #endregion

        #region Clear

        /// <summary>
        /// Empties the queue in place by dequeuing, without the lock or a swap, and returns true
        /// once the loop finishes.
        /// </summary>
        public bool Clear()
        {
            bool bRst = false;
            try
            {
                T item = default(T);
                while (_items.TryDequeue(out item))
                {
                    // 볼일 없음.
                }
                bRst = true;
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        #endregion
        
        #region ICollection

        /// <summary>
        /// Scans a snapshot of the queue, comparing with each stored item's Equals.
        /// </summary>
        public bool Contains(T item)
        {
            bool bRst = false;
            try
            {
                foreach (T temp in _items)
                {
                    if (temp.Equals(item))
                    {
                        bRst = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }

        public void CopyTo(T[] array)
        {
            CopyTo(array, 0);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            try
            {
                ConcurrentQueue<T> newQueue = new ConcurrentQueue<T>();
                int nIndex = 0;
                foreach (T item in array)
                {
                    if (nIndex >= arrayIndex)
                    {
                        newQueue.Enqueue(item);
                    }
                    nIndex++;
                }
                _items = newQueue;
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        #region IList

        /// <summary>
        /// Removes every item equal to the argument, not just the first: A,B,A minus A leaves B.
        /// The rebuilt queue is swapped in under the lock only when something matched. The result
        /// says whether anything was removed.
        /// </summary>
        public bool Remove(T item)
        {
            bool bRst = false;
            try
            {
                lock (_lockSwap)
                {
                    ConcurrentQueue<T> newQueue = new ConcurrentQueue<T>();
                    foreach (T temp in _items)
                    {
                        if (!temp.Equals(item))
                        {
                            newQueue.Enqueue(temp);
                        }
                        else
                        {
                            bRst = true;
                        }
                    }
                    if (bRst)
                    {
                        _items = newQueue;
                    }
                }
            }
            catch (Exception ex)
            {
                bRst = false;
            }
            return bRst;
        }
        #endregion

        #region IEnumerable<T>

        /// <summary>
        /// ConcurrentQueue enumerators walk a snapshot, so items added or removed afterwards, and a
        /// later swap of _items, do not show in this enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        
        #endregion
    }
}
