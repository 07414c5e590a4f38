/*
 * Exposes the main window's undo buffer flags to WPF bindings, and raises change events only when
 * a flag has really changed. Update compares the live CanRedo, CanUndo and IsDirty values with the
 * values it last raised. Those cached values start as null, so the first call raises all three.
 * The properties always read the buffer directly, so Update must be called after each buffer
 * change for bindings to refresh.
 */
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{

    class UndoBufferStatus : INotifyPropertyChanged
    {
        bool? lastRaisedCanUndo, lastRaisedCanRedo, lastRaisedIsDirty;

        public event PropertyChangedEventHandler PropertyChanged;

        internal void Update()
        {
            bool newValue = MainForm.Instance.UndoBuffer.CanRedo;
            if(lastRaisedCanRedo != newValue)
            {
                RaisePropertyChanged("CanRedo");
                lastRaisedCanRedo = newValue;
            }
            newValue = MainForm.Instance.UndoBuffer.CanUndo;
            if (lastRaisedCanUndo != newValue)
            {
                RaisePropertyChanged("CanUndo");
                lastRaisedCanUndo = newValue;
            }
            newValue = MainForm.Instance.UndoBuffer.IsDirty;
            if (lastRaisedIsDirty != newValue)
            {
                RaisePropertyChanged("IsDirty");
                lastRaisedIsDirty = newValue;
            }
        }

        public bool CanUndo => MainForm.Instance.UndoBuffer.CanUndo;

        public bool CanRedo => MainForm.Instance.UndoBuffer.CanRedo;

        public bool IsDirty => MainForm.Instance.UndoBuffer.IsDirty;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
