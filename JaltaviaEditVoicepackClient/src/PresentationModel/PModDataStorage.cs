/*
 * Presents a DataStorage as the root node of the modification tree. The root holds one PModGroup
 * per top-level storage group plus an addon group. Storage changes are passed on to the UI: a
 * change to SuppressUndoBuffer switches the main form's undo buffer, and a change to
 * ThirdPartyDevelopers re-raises AreThirdPartyModificationsLoaded. Dispose unhooks that handler
 * and then disposes every node reachable through Items. PModFlightSimInfo wraps one FlightSimInfo
 * with a pending IsSelected flag that reaches the data model only through
 * CommitIsSelectedToDataModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;
using FlightSimulatorDefinitions = Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public class PModDataStorage: PModGroup, IDisposable
	{
		private readonly DataStorage dataStorage;
		private readonly ObservableCollection<PModMyItem> items;
		/// <summary>
		/// Holds the top-level nodes created in the constructor; Dispose starts its tree walk from
		/// this list rather than from items.
		/// </summary>
		private readonly List<PModMyItem> disposableItems = new List<PModMyItem>();

		internal PModDataStorage(DataStorage dataStorage, PModNavigationRoot parent, IEnumerable<PModFlightSimInfo> flightSimInfo)
		: base(dataStorage, parent)
		{
			FlightSimInfo = flightSimInfo.ToList();
			this.dataStorage = dataStorage;
			items = new ObservableCollection<PModMyItem>();
			foreach (var group in dataStorage.Groups)
			{
				// Top-level groups start expanded, and the addon group is appended after all of
				// them, so it is always the last root child.
				items.Add(new PModGroup(group, this) {  IsExpanded = true });
			}
			items.Add(new PModAddonGroup(this));
			disposableItems.AddRange(items);

			// Dispose removes this subscription, so the storage does not keep this node alive
			// after disposal.
			dataStorage.PropertyChanged += DataStoragePropertyChangedHandler;
		}

		internal IEnumerable<PModFlightSimInfo> FlightSimInfo { get; private set; }

		private void DataStoragePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			// The undo buffer is switched only for this instance's own storage and only once
			// MainForm.Instance exists; the else pairs with the inner if, so a false value
			// re-enables the buffer.
			if (e.PropertyName == nameof(DataStorage.SuppressUndoBuffer) && sender == dataStorage && MainForm.Instance != null)
				if (dataStorage.SuppressUndoBuffer)
					MainForm.Instance.UndoBuffer.DisableUndoBuffer();
				else
					MainForm.Instance.UndoBuffer.EnableUndoBuffer();
			if (e.PropertyName == nameof(DataStorage.ThirdPartyDevelopers))
			{
				RaisePropertyChanged(nameof(AreThirdPartyModificationsLoaded));
			}
		}

		internal DataStorage DataStorage
		{
			get { return dataStorage; }
		}

		public override ObservableCollection<PModMyItem> Items
		{
			get { return items; }
		}

		public bool AreThirdPartyModificationsLoaded => dataStorage.ThirdPartyDevelopers != null;

		public PModGroup GetSpecialGroup(SpecialGroupType specialGroupType)
		{
			return FindPModGroup(dataStorage.GetSpecialGroup(specialGroupType));
		}

		public override Visibility CheckboxVisibility => Visibility.Collapsed;

		public override bool IsIncluded => true;

		/// <summary>
		/// The title asks for about 50 characters of simulator names and the description for about
		/// 150.
		/// </summary>
		public override string DisplayTitle => PModFlightSimInfo.GetDisplayString(50, FlightSimInfo);

		public override string Description => "Modifications to " + PModFlightSimInfo.GetDisplayString(150, FlightSimInfo) + ".";

		public override Visibility IconVisibility => Visibility.Collapsed;

		public override FontWeight TreeFontWeight => FontWeights.DemiBold;

		/// <summary>
		/// Resolves a model group recursively: it first maps the group's parent to a tree node,
		/// then scans that node's Items for the wrapper. For a group two levels below the storage,
		/// the storage maps to this root, the top-level node is found in this root's Items, and the
		/// group is found in that node's Items. It returns null for null input, for an ancestry
		/// that never reaches this storage, or when no wrapper exists.
		/// </summary>
		private PModGroup FindPModGroup(Group group)
		{
			if (group == null) return null;
			if (group == dataStorage) return this;
			PModGroup parent = FindPModGroup(group.Parent);
			if (parent == null) return null;
			foreach (PModMyItem pModItem in parent.Items)
				if (pModItem.Item == group) return (PModGroup) pModItem;
			return null; // group does not have a PModGroup counterpart
		}

		public AtcPhraseologyVariant AtcPhraseology
		{
			get { return dataStorage.AtcPhraseology; }
			set { dataStorage.AtcPhraseology = value; }
		}

		public void Dispose()
		{
			dataStorage.PropertyChanged -= DataStoragePropertyChangedHandler;
			// Each popped node pushes its children before it is disposed, so the whole tree is
			// visited depth-first. A node whose Items is null counts as a leaf.
			var stack = new Stack<PModMyItem>(disposableItems);
			while (stack.Count > 0)
			{
				var currentItem = stack.Pop();
				// all child items get added to the stack
				foreach (var childItem in currentItem.Items ?? Enumerable.Empty<PModMyItem>())
				{
					stack.Push(childItem);
				}
				(currentItem as IDisposable)?.Dispose();
			}
		}
	}

	public class PModFlightSimInfo : IComparable<PModFlightSimInfo>, INotifyPropertyChanged
	{
		public static string GetDisplayString(int targetMaxCharacters, IEnumerable<PModFlightSimInfo> flightSimInfos)
		{
			return FlightSimInfo.GetDisplayString(targetMaxCharacters, flightSimInfos.Select(fsi => fsi.FlightSimInfo));
		}

		private readonly FlightSimInfo flightSimInfo;
		private bool isSelected;
		/// <summary>
		/// Simulators start enabled; only the IsEnabled setter changes this.
		/// </summary>
		private bool isEnabled = true;

		public PModFlightSimInfo(FlightSimInfo flightSimInfo)
		{
			this.flightSimInfo = flightSimInfo;
			// The selection starts from the model value and stays local until
			// CommitIsSelectedToDataModel writes it back.
			isSelected = flightSimInfo.IsSelected;
		}

		public FlightSimInfo FlightSimInfo
		{
			get { return flightSimInfo; }
		}

		public FlightSimulatorDefinitions.GvpContentIdentifier GvpContentIdentifier => flightSimInfo.FlightSimulatorDefinition.GvpContentIdentifier;
		public string FlightSimulatorFolder
		{
			get { return flightSimInfo.FlightSimulatorFolder; }
		}
		public string OriginalGvpFile
		{
			get { return flightSimInfo.CurrentOriginalGvpFullPath; }
		}
		public string AirlinesCfgFile
		{
			get { return flightSimInfo.AirlinesCfgFile; }
		}
		public bool LoadedFromOrbx => flightSimInfo.LoadedFromOrbx;

		public virtual bool IsSelected
		{
			get { return isSelected; }
			set
			{
				if (isSelected == value) return;
				isSelected = value;
				OnPropertyChanged(nameof(IsSelected));
				// WillRemoveModifications is computed from isSelected, so bindings to it must be
				// told to refresh as well.
				OnPropertyChanged(nameof(WillRemoveModifications));
			}
		}
		public bool IsEnabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public bool WillRemoveModifications
		{
			get { return !isSelected && flightSimInfo.IsSelected; } // only removes modifications if existing save and currently unselected
		}

		public bool IsAutoDetected
		{
			get { return flightSimInfo.IsAutoDetected; }
		}

		public string FlightSimulatorFullTitle
		{
			get {return flightSimInfo.FlightSimulatorDefinition.FullTitle; }
		}

		public void Updated()
		{
			flightSimInfo.Updated(false);
		}

		public void CommitIsSelectedToDataModel()
		{
			flightSimInfo.IsSelected = isSelected;
		}

		/// <summary>
		/// Orders by the definition's DisplayOrder, and ties are broken by folder path ignoring
		/// case; with equal order, folder "a" sorts before "B".
		/// </summary>
		public int CompareTo(PModFlightSimInfo other)
		{
			int retval = flightSimInfo.FlightSimulatorDefinition.DisplayOrder.CompareTo(other.flightSimInfo.FlightSimulatorDefinition.DisplayOrder);
			if (retval == 0)
			{
				retval = string.Compare(flightSimInfo.FlightSimulatorFolder, other.flightSimInfo.FlightSimulatorFolder, true);
			}
			return retval;
		}
		
		/// <summary>
		/// Equality and the hash code use only the folder path, compared case-sensitively;
		/// DisplayOrder is not considered here.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as PModFlightSimInfo;
			return other != null && flightSimInfo.FlightSimulatorFolder.Equals(other.flightSimInfo.FlightSimulatorFolder);
		}

		public override int GetHashCode()
		{
			return flightSimInfo.FlightSimulatorFolder.GetHashCode();
		}
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
