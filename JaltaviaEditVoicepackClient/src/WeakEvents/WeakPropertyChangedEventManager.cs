/*
 * Connects INotifyPropertyChanged to WPF's WeakEventManager. The base class calls StartListening
 * when a source gets its first listener and StopListening when its last one goes. The single
 * handler passes every event to DeliverEvent, which calls each registered listener's
 * ReceiveWeakEvent.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.WeakEvents
{
    // http://msdn.microsoft.com/en-us/library/system.windows.weakeventmanager.aspx
    public class WeakPropertyChangedEventManager : WeakEventManager
    {
        /// <summary>
        /// Delivers PropertyChanged without the source holding strong references to listeners.
        /// </summary>
        protected override void StartListening(object source)
        {
            ((INotifyPropertyChanged)source).PropertyChanged += PropertyChangedHandler;
        }

        /// <summary>
        /// This removes the same handler that StartListening added, so the source no longer refers
        /// to the manager.
        /// </summary>
        protected override void StopListening(object source)
        {
            ((INotifyPropertyChanged)source).PropertyChanged -= PropertyChangedHandler;
        }

        void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the source that the base class uses to find its listener list.
            DeliverEvent(sender, e);
        }

        #region Static members

        /// <summary>
        /// All listeners on the current thread share the one manager returned by Manager.
        /// </summary>
        public static void AddListener(INotifyPropertyChanged source, IWeakEventListener listener)
        {
            Manager.ProtectedAddListener(source, listener);
        }

        /// <summary>
        /// Removing a listener that was never added goes through the base class unchanged.
        /// </summary>
        public static void RemoveListener(INotifyPropertyChanged source, IWeakEventListener listener)
        {
            Manager.ProtectedRemoveListener(source, listener);
        }

        /// <summary>
        /// One instance per dispatcher thread, created on first use.
        /// </summary>
        static WeakPropertyChangedEventManager Manager
        {
            get
            {
                Type managerType = typeof(WeakPropertyChangedEventManager);
                // GetCurrentManager returns null the first time on a thread; the new manager is
                // then registered so later calls find it.
                WeakPropertyChangedEventManager manager =
                    GetCurrentManager(managerType) as WeakPropertyChangedEventManager;

                if (manager == null)
                {
                    manager = new WeakPropertyChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }

        #endregion
    }
}
