using System;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DomainModel.WeakEvents
{

    /// <summary>
    /// Relays list changes to a handler without keeping the handler's target alive; this object
    /// itself stays alive through the list's event.
    /// </summary>
    public class WeekEventSubscription<T>
    {
        //used as weak reference to the source
        private readonly WeakReference sourceWeakRefence;

        //weak reference is used so that the subscriber not restricted in its life by the source
        //the subscription method pointers are held in this object as weak references
        private readonly WeakReference actionWeakRefence;

        public WeekEventSubscription(EventedList<T> eventedList, ListChangedEventHandler<T> action)
        {
            sourceWeakRefence = new WeakReference(eventedList);
            actionWeakRefence = new WeakReference(action);
            // The list holds this object strongly, so it lives as long as the list does.
            eventedList.ListChanged += OnEventedListChanged;
        }

        private void OnEventedListChanged(object sender, ListChangedEventArgs<T> e)
        {
            var action = (ListChangedEventHandler<T>)actionWeakRefence.Target;
            // The handler is gone, so unsubscribe on the next change; until a change arrives this
            // object stays attached.
            if (action == null)
            {
                //target has been GC so clean up
                var source = (EventedList<T>)sourceWeakRefence.Target;
                // The list may already be collected even though it is raising this event's sender.
                if (source != null)
                {
                    source.ListChanged -= OnEventedListChanged;
                }
            }
            else
            {
                action(sender, e); // invoke the subscriber method
            }
        }
    }
}
