/*
 * Routes CollectionChanged notifications from any INotifyCollectionChanged source to
 * IWeakEventListener objects through WPF's WeakEventManager, so the source's subscription does not
 * keep its listeners alive. Callers use the static AddListener and RemoveListener. The base class
 * calls StartListening when a source gets its first listener and StopListening when listening on
 * it ends. Each event raised is then forwarded with DeliverEvent to the listeners of that source.
 */
using System;
using System.Collections.Specialized;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.WeakEvents
{
    // http://msdn.microsoft.com/en-us/library/system.windows.weakeventmanager.aspx
    public class WeakCollectionChangedEventManager : WeakEventManager
    {
        protected override void StartListening(object source)
        {
            // A source that is not INotifyCollectionChanged fails the cast and is skipped; the
            // public AddListener only accepts that interface anyway.
            INotifyCollectionChanged observer = source as INotifyCollectionChanged;
            if (observer != null)
            {
                observer.CollectionChanged += CollectionChangedHandler;
            }
        }

        protected override void StopListening(object source)
        {
            INotifyCollectionChanged observer = source as INotifyCollectionChanged;
            if (observer != null)
            {
                // Unsubscribing needs the same handler that was added, which is why the handler is
                // an instance method of the one registered manager.
                observer.CollectionChanged -= CollectionChangedHandler;
            }
        }

        void CollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            DeliverEvent(sender, e);
        }

        #region Static members

        public static void AddListener(INotifyCollectionChanged source, IWeakEventListener listener)
        {
            Manager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(INotifyCollectionChanged source, IWeakEventListener listener)
        {
            Manager.ProtectedRemoveListener(source, listener);
        }

        /// <summary>
        /// Looks up the manager registered for this type, and creates and registers one on first
        /// use, so the static calls share that registered instance.
        /// </summary>
        static WeakCollectionChangedEventManager Manager
        {
            get
            {
                Type managerType = typeof(WeakCollectionChangedEventManager);
                WeakCollectionChangedEventManager manager =
                    GetCurrentManager(managerType) as WeakCollectionChangedEventManager;

                if (manager == null)
                {
                    manager = new WeakCollectionChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }

        #endregion
    }
}
