using System;

namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// Holds information about what has changed in a list.
    /// </summary>
    public class ListChangedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// The item on wich the action where performed.
        /// </summary>
        private readonly T item;

        /// <summary>
        /// The index at which the action was performed.
        /// </summary>
        private readonly int index;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListChangedEventArgs{T}"/> class.
        /// </summary>
        /// <param name="action">The action that caused this list to change.</param>
        /// <param name="item">The item on which the action was performed.</param>
        /// <param name="index">The original index at which the action was performed.</param>
        public ListChangedEventArgs(ListAction action, T item, int index)
        {
            // The action and index describe the list state at the moment of the change. For a
            // Remove, the index is where the item was.
            this.Action = action;
            this.item = item;
            this.index = index;
        }

        /// <summary>
        /// Gets the item on which the action was performed.
        /// </summary>
        /// <value>The item on wich the action was performed.</value>
        public T Item
        {
            get
            {
                return item;
            }
        }

        /// <summary>
        /// Gets what action that caused this list to change.
        /// </summary>
        /// <value>The action that caused this list to change.</value>
        public ListAction Action { get; }

        /// <summary>
        /// Gets the original index at which the action was performed.
        /// </summary>
        /// <value>The original index at which the action was performed.</value>
        public int Index
        {
            get
            {
                // For a Remove this position no longer holds the item; for an Add it is where the
                // item now sits.
                return index;
            }
        }
    }
}
