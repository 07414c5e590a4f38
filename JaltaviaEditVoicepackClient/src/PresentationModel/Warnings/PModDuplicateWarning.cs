/*
 * Warning that fails when its modification is flagged as a duplicate, except that backup
 * modifications never fail it. It subscribes to the modification's PropertyChanged and re-raises
 * IsWarningValidationFailing whenever IsDuplicate changes, so bound views re-query the result. It
 * offers one action, built from the same modification.
 */
using System.ComponentModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
	public class PModDuplicateWarning : PModModificationWarning
	{
		internal PModDuplicateWarning(PModModification modification)
			: base(modification)
		{
			modification.PropertyChanged += new PropertyChangedEventHandler(ModificationPropertyChangedHandler);
			this.Actions.Add(new PModSetSearchToIdentifierWarningAction(modification));
		}

		public override string WarningIdentifier
		{
			get { return "Modification.Identifier.Duplicate"; }
		}


		void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			// Every other property change of the modification is ignored here.
			if (e.PropertyName == "IsDuplicate")
			{
				this.RaisePropertyChanged("IsWarningValidationFailing");
			}
		}

		public override bool IsWarningValidationFailing
		{
			get
			{
				// Backup modifications are exempt whatever IsDuplicate says.
				if (this.Modification.ModificationType == ModificationType.Backup)
				{
					return false;
				}
				else
					return this.Modification.IsDuplicate;
			}
		}

		public override string WarningText
		{
			get { return "You have multiple active modifications for this identifier."; }
		}

		public override string Description
		{
			get
			{
				return "All the modifications will be added to your flight simulator ATC speech engine and "
				+ "used randomly. You should disable modifications you do not want to use.";
			}
		}
	}
}
