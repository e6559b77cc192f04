using System;
using System.Reflection;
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
        private readonly WeakReference sourceWeakReference;

        //weak reference is used so that the subscriber not restricted in its life by the source
        //the subscriber is held in this object as a weak reference, its method strongly, so the
        //handler lives as long as its subscriber does
        private readonly WeakReference targetWeakReference;
        private readonly MethodInfo method;

        public WeekEventSubscription(EventedList<T> eventedList, ListChangedEventHandler<T> action)
        {
            sourceWeakReference = new WeakReference(eventedList);
            targetWeakReference = new WeakReference(action.Target);
            method = action.Method;
            // The list holds this object strongly, so it lives as long as the list does.
            eventedList.ListChanged += OnEventedListChanged;
        }

        private void OnEventedListChanged(object sender, ListChangedEventArgs<T> e)
        {
            var target = targetWeakReference.Target;
            // The subscriber is gone, so unsubscribe on the next change; until a change arrives
            // this object stays attached.
            if (target == null)
            {
                //target has been GC so clean up
                var source = (EventedList<T>)sourceWeakReference.Target;
                // The list may already be collected even though it is raising this event's sender.
                if (source != null)
                {
                    source.ListChanged -= OnEventedListChanged;
                }
            }
            else
            {
                var action = (ListChangedEventHandler<T>)Delegate.CreateDelegate(typeof(ListChangedEventHandler<T>), target, method);
                action(sender, e); // invoke the subscriber method
            }
        }
    }
}
