using System;
using System.Collections;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// Represents a typed list of objects that can be accessed by index.
    /// Provides methods to search, sort and manipulate lists.
    /// </summary>
    /// <typeparam name="T">The type of elements in the list.</typeparam>
    public class EventedList<T> : IList<T>
    {
        /// <summary>The underlying list.</summary>
        private readonly IList<T> list;
        /// <summary>A read only copy.</summary>
        private EventedList<T> readonlyCopy;

        /// <summary>
        /// Occurs when an object is added, removed or replaced in the list.
        /// </summary>
        public ListChangedEventHandler<T> ListChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventedList{T}"/> class
        /// that is empty and has the default initial capacity.
        /// </summary>
        public EventedList()
        {
            this.list = new List<T>();
        }

        /// <summary>
        /// Initializes a copy of a <see cref="EventedList{T}"/> that is readonly.
        /// </summary>
        /// <param name="readonlySource">The source.</param>
        /// <param name="makeSureTheConstructorIsNotSharedWithIEnumerable">
        /// Doesn't do anything in particular.
        /// Is here to identify this constructor who's parameter loosly resembles
        /// the constructor who takes <see cref="IEnumerable{T}"/>.
        /// </param>
        private EventedList(EventedList<T> readonlySource, bool makeSureTheConstructorIsNotSharedWithIEnumerable)
        {
            // The readonly view wraps the source list itself, so reads always see the source's
            // current content.
            this.list = readonlySource;
            // Pointing the copy at itself makes AsReadOnly on a readonly view return that same
            // view instead of wrapping it again.
            this.readonlyCopy = this;
            this.IsReadOnly = true;

            // Forwards every source change so subscribers to the view get the same action, item
            // and index, with the view as sender.
            readonlySource.ListChanged +=
                (s, e) => RaiseListChanged(e.Action, e.Item, e.Index);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventedList{T}"/> class
        /// that is empty and has the specified initial capacity.
        /// </summary>
        /// <param name="capacity">
        /// The number of elements that the new list can initially store.
        /// </param>
        public EventedList(int capacity)
        {
            this.list = new List<T>(capacity);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventedList{T}"/> class
        /// that contains elements copied from the specified collection and has
        /// sufficient capacity to accommodate the number of elements copied.
        /// </summary>
        /// <param name="collection">The collection to copy.</param>
        public EventedList(IEnumerable<T> collection)
        {
            this.list = new List<T>(collection);
        }

        /// <summary>
        /// Gets a readonly copy of this list.
        /// Say if you want to enforce a readonly view.
        /// Is updated on changes on the original list.
        /// </summary>
        /// <value>A readonly copy of this list.</value>
        public EventedList<T> AsReadOnly
        {
            get
            {
                if (this.readonlyCopy == null)
                {
                    // Built once and cached, so every caller shares one view and one subscription
                    // on this list.
                    this.readonlyCopy = new EventedList<T>(this, false);
                }
                return this.readonlyCopy;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the list.
        /// </summary>
        /// <returns>
        /// A <see cref="IEnumerator{T}"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator"/> object
        /// that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)list).GetEnumerator();
        }

        /// <summary>
        /// Adds an object to the end of the list.
        /// </summary>
        /// <param name="item">The object to be added to the end of the list.</param>
        public virtual void Add(T item)
        {
            // Routed through Insert so the readonly check and the Add event apply to appends too.
            Insert(this.Count, item);
        }

        /// <summary>
        /// Adds the elements of the specified collection to the end of the list.
        /// </summary>
        /// <param name="items">The items to be added to the end of the list.</param>
        public virtual void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Removes all elements from the list.
        /// </summary>
        public void Clear()
        {
            if (this.IsReadOnly)
            {
                throw new NotSupportedException("The list is readonly");
            }
            // Removes from the end, one item at a time, so every removed item raises its own
            // Remove event. Clearing a list of 3 raises events at indices 2, 1, 0.
            while (list.Count > 0)
            {
                this.RemoveAt(list.Count - 1);
            }
        }

        /// <summary>
        /// Determines whether an item is in this list.
        /// </summary>
        /// <param name="item">The item to test.</param>
        /// <returns>True if item is in this list; otherwise false.</returns>
        public bool Contains(T item)
        {
            return list.Contains(item);
        }

        /// <summary>
        /// Copies the contents of the list to a specified array.
        /// </summary>
        /// <param name="array">The receiving array.</param>
        /// <param name="arrayIndex">The starting index.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes an element from the list.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True if the item was removed; otherwise false (e.g. the item wasn't found).</returns>
        public bool Remove(T item)
        {
            if (this.IsReadOnly)
            {
                throw new NotSupportedException("The list is readonly");
            }
            int index = this.IndexOf(item);
            if (index >= 0)
            {
                this.RemoveAt(index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the number of elements contained in the list.
        /// </summary>
        /// <value>The number of elements contained in the list.</value>
        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether this list is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly { get; }

        /// <summary>
        /// Returns the index of the specified item in the list.
        /// </summary>
        /// <param name="item">The item to look for.</param>
        /// <returns>-1 if the item is not found; otherwise the index of the item.</returns>
        public int IndexOf(T item)
        {
            return list.IndexOf(item);
        }

        /// <summary>
        /// Inserts an item to the list at the specified index.
        /// </summary>
        /// <param name="index">Index at which the item is inserted.</param>
        /// <param name="item">The item to insert into the list.</param>
        public virtual void Insert(int index, T item)
        {
            if (this.IsReadOnly)
            {
                throw new NotSupportedException("The list is readonly");
            }
            list.Insert(index, item);
            // Only Add and Remove are ever raised; listeners such as the duplication monitor rely
            // on that.
            RaiseListChanged(ListAction.Add, item, index);
        }

        /// <summary>
        /// Removes the element at the specified index of the list.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        public void RemoveAt(int index)
        {
            if (this.IsReadOnly)
            {
                throw new NotSupportedException("The list is readonly");
            }
            var removedItem = list[index];
            list.RemoveAt(index);
            // The index is the one the item had before removal.
            RaiseListChanged(ListAction.Remove, removedItem, index);
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <value>The value.</value>
        public virtual T this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                if (this.IsReadOnly)
                {
                    throw new NotSupportedException("The list is readonly");
                }
                // A replace is reported as a Remove followed by an Add at the same index, not as a
                // separate action.
                RemoveAt(index);
                Insert(index, value);
            }
        }

        /// <summary>
        /// Raises the list changed event.
        /// </summary>
        /// <param name="action">The action that caused the list to change.</param>
        /// <param name="item">The item on which the action was performed.</param>
        /// <param name="index">The original index at which the action was performed.</param>
        private void RaiseListChanged(ListAction action, T item, int index)
        {
            // The delegate is read twice, so a handler removed in between on another thread could
            // leave it null at the call.
            if (ListChanged != null)
            {
                ListChanged(this, new ListChangedEventArgs<T> (action, item, index));
            }
        }
    }
}
