/*
 * Base for warnings tied to a modification: it keeps the modification for subclasses and hides the
 * warning while the modification is read-only, re-announcing IsWarningHidden when IsReadOnly
 * changes.
 */
using System;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public abstract class PModModificationWarning : PModWarning
    {
        private protected PModModification Modification { get; }

        internal PModModificationWarning(PModModification modification) : base(modification)
        {
            Modification = modification ?? throw new ArgumentNullException(nameof(modification));
            modification.PropertyChanged += ModificationPropertyChangedHandler;
        }

        private void ModificationPropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Modification.IsReadOnly))
            {
                RaisePropertyChanged(nameof(IsWarningHidden));
            }
        }

        /// <summary>
        /// PModWarning.CurrentState reports a hidden warning as Hidden whether or not it fails.
        /// </summary>
        public override bool IsWarningHidden => Modification.IsReadOnly;
    }
}
