/*
 * Tree node for third-party add-on modifications. Its children are built from the data storage's
 * list of developers. If that list is still null at construction, the node shows a loading
 * indicator and fills itself when the storage raises PropertyChanged for ThirdPartyDevelopers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    class PModAddonGroup : PModMyItem
    {
        private bool isIncluded = true;
        private ObservableCollection<PModMyItem> items = new ObservableCollection<PModMyItem>();

        public PModAddonGroup(PModDataStorage parent) : base(parent)
        {
            DataStorage dataStorage = parent.PModDataStorage.DataStorage;
            if (dataStorage.ThirdPartyDevelopers != null)
            {
                InitializeLoadedList();
            }
            else
            {
                // The handler stays attached, so every later ThirdPartyDevelopers notification
                // rebuilds the children too.
                dataStorage.PropertyChanged += DataStoragePropertyChangedHandler;
            }
        }

        private void DataStoragePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ThirdPartyDevelopers") return;

            InitializeLoadedList();
        }

        /// <summary>
        /// The checkbox is hidden and always reports checked; writes are ignored.
        /// </summary>
        public override bool? CheckboxState { get => true; set { } }
        public override Visibility CheckboxVisibility => Visibility.Collapsed;
        public override string Description => "Modifications added by third party Flight Simulator add-ons";
        public override string DisplayTitle => "Third Party Add-on Products";
        public override string IconResourceKey => "AddonIcon";
        public override bool IsIncluded => isIncluded;
        public override ObservableCollection<PModMyItem> Items => items;
        /// <summary>
        /// Visible while the list is null, Hidden (which keeps its space) once it is loaded.
        /// </summary>
        public override Visibility LoadingIndicatorVisibility => Parent.PModDataStorage.DataStorage.ThirdPartyDevelopers == null ?
            Visibility.Visible : Visibility.Hidden;
        public override bool ThreeStateCheckbox => false;
        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.AddOns;
        /// <summary>
        /// A negative left margin moves this node 20 units left of its normal indent.
        /// </summary>
        public override Thickness TreeItemMargin => new Thickness(-20, 0, 0, 0);

        private void InitializeLoadedList()
        {
            // Clearing first keeps a repeated notification from duplicating children.
            items.Clear();
            foreach (var td in Parent.PModDataStorage.DataStorage.ThirdPartyDevelopers)
            {
                // A developer whose only product has the developer's own name is shown as that
                // product, one tree level up. For example, developer "X" with the single product
                // "X" becomes one PModThirdPartyProduct node.
                if (td.Products.Count == 1 && td.Name == td.Products[0].Name)
                {
                    items.Add(new PModThirdPartyProduct(td.Products[0], this));
                }
                else
                {
                    items.Add(new PModThirdPartyDeveloper(td, this));
                }
            }
            // This lets bindings hide the indicator now that the list exists.
            RaisePropertyChanged(nameof(LoadingIndicatorVisibility));
        }
    }
}
