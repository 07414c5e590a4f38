/*
 * Builds and rebuilds a block of wizard pages for updating a voicepack, starting at the page count
 * the wizard had when this creator was made. The constructor fixes that start index and creates
 * the ATC phraseology and call sign pages once. Resync removes every page it added before, then
 * adds three pages for each voice set with 32- or 64-bit targets visible, each page bound to that
 * set. It follows these with the two shared pages, and puts a Dovetail EULA page first when a
 * selected simulator uses Dovetail content.
 */
namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
	using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
	using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;

	internal class VoicepackSetPageCreator
	{
		private readonly WizardWindow wizard;
		private readonly int firstPageIndex;
		private readonly PModUpdateVoicepackSettings settings;
		private WizardPage atcPage;
		private WizardPage updateCallsignsPage;
		private readonly List<WizardPage> pages = new List<WizardPage>();

		public VoicepackSetPageCreator(WizardWindow wizard, PModUpdateVoicepackSettings settings)
		{
			this.settings = settings;
			this.wizard = wizard;

			firstPageIndex = wizard.NumberOfPages;

			atcPage = new WizardPage(
			   "Change ATC Phraseology",
			   "The ATC phraseology defines the sentences ATC and pilots use when communicating.",
			   new UpdateVoicepackPhraseologyPage(settings))
			{
			};

			updateCallsignsPage = new WizardPage(
			   "Update airline call sign list",
			   "Should all telephony modifications be selectable as airline call sign?",
			   new UpdateVoicepackAirlinesCfgPage(settings));
		}

		public void Resync()
		{
			// Off the dispatcher thread Resync returns at once and leaves the current pages in
			// place.
			if (!wizard.Dispatcher.CheckAccess()) return;

			bool singleVoiceSet = settings.VoiceSetsForSpeed.Count() == 1;

			// Loops over a copy because the loop removes items from pages.
			foreach(WizardPage page in new List<WizardPage>(pages))
			{
				wizard.RemovePage(page);
				pages.Remove(page);
			}

			// The filter is lazy, so it sees pages added by earlier loop passes, and a voice set
			// listed twice gets its pages only once.
			IEnumerable<PModUpdateVoicepackVoiceSet> visibleVoiceSets = settings.VoiceSetsForSpeed
				.Where(voiceSet => pages.All(p => p.DataContext != voiceSet)
					&& (voiceSet.Contains32BitTargetsVisibility == Visibility.Visible || voiceSet.Contains64BitTargetsVisibility == Visibility.Visible));
			foreach (PModUpdateVoicepackVoiceSet voiceSet in visibleVoiceSets)
			{
				WizardPage useInFlightSimPage = new UpdateVoicepackUseVoiceSetInFlightSimPage();
				// Each insert goes at the start index plus the pages placed so far, which keeps
				// them in order; with a start of 3 and two pages placed, the next goes at 5.
				wizard.InsertPage(firstPageIndex + pages.Count, useInFlightSimPage);
				pages.Add(useInFlightSimPage);
				useInFlightSimPage.DataContext = voiceSet;

				WizardPage speedPage = new UpdateVoicepackVoiceSetSpeedPage();
				wizard.InsertPage(firstPageIndex + pages.Count, speedPage);
				pages.Add(speedPage);
				speedPage.DataContext = voiceSet;

				WizardPage variationsPage = new UpdateVoicepackWizardVoiceVariationsPage();
				wizard.InsertPage(firstPageIndex + pages.Count, variationsPage);
				pages.Add(variationsPage);
				variationsPage.DataContext = voiceSet;
			}

			// The shared pages are added only if at least one voice set produced pages.
			if (pages.Any(p => p is UpdateVoicepackVoiceSetSpeedPage))
			{
				wizard.InsertPage(firstPageIndex + pages.Count, atcPage);
				pages.Add(atcPage);

				wizard.InsertPage(firstPageIndex + pages.Count, updateCallsignsPage);
				pages.Add(updateCallsignsPage);
			}

			if (settings.FlightSimulators.AllInstances.Any(fsi => fsi.IsSelected && fsi.FlightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier == GvpContentIdentifier.Dovetail))
			{
				var dovetailEulaPage = new UpdateVoicepackDovetailEulaPage();
				// Goes first in both lists so it comes before every voice set page, and the next
				// Resync removes it with the rest.
				pages.Insert(0, dovetailEulaPage);
				wizard.InsertPage(firstPageIndex, dovetailEulaPage);
			}
		}
	}
}
