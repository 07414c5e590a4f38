/*
 * Base for warning actions: subclasses supply Title and Execute, may override Description and
 * IsVisible, and call RaisePropertyChanged to notify listeners.
 */
using System;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public abstract class PModWarningAction : INotifyPropertyChanged
    {
        public abstract string Title { get; }
        public abstract void Execute();
        public virtual string Description { get; }
        public virtual bool IsVisible => true;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set once per instance from a fresh GUID.
        /// </summary>
        public string InstanceId { get; } = Guid.NewGuid().ToString();

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
