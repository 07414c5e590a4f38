/*
 * Gives the ListChanged event of EventedList<T> the same weak routing, so listeners are not kept
 * alive by the list. ListChangedEventArgs<T> is passed through unchanged. The static AddListener
 * and RemoveListener register listeners. The base class calls StartListening and StopListening
 * around a source's listeners, and DeliverEvent forwards each event to them.
 */
using Jaltavia.EditVoicepack.DataModel.Collections;
using System;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.WeakEvents
{
    // http://msdn.microsoft.com/en-us/library/system.windows.weakeventmanager.aspx
    public class WeakListChangedEventManager<T> : WeakEventManager
    {
        protected override void StartListening(object source)
        {
            // Only an EventedList with this same T passes the cast; a list with a different
            // element type is skipped.
            EventedList<T> observer = source as EventedList<T>;
            if (observer != null)
            {
                observer.ListChanged += ListChangedHandler;
            }
        }

        protected override void StopListening(object source)
        {
            EventedList<T> observer = source as EventedList<T>;
            if (observer != null)
            {
                observer.ListChanged -= ListChangedHandler;
            }
        }

        void ListChangedHandler(object sender, ListChangedEventArgs<T> e)
        {
            DeliverEvent(sender, e);
        }

        #region Static members

        public static void AddListener(EventedList<T> source, IWeakEventListener listener)
        {
            Manager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(EventedList<T> source, IWeakEventListener listener)
        {
            Manager.ProtectedRemoveListener(source, listener);
        }

        static WeakListChangedEventManager<T> Manager
        {
            get
            {
                // Each closed generic type is a distinct Type, so lists of different element types
                // get separate managers, each created and registered on first use.
                Type managerType = typeof(WeakListChangedEventManager<T>);
                WeakListChangedEventManager<T> manager =
                    GetCurrentManager(managerType) as WeakListChangedEventManager<T>;

                if (manager == null)
                {
                    manager = new WeakListChangedEventManager<T>();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }

        #endregion
    }
}
