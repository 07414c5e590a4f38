using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// The search of the navigation tree. Each applied search gets a new sequence number; the
    /// items it matches, and their ancestors, get that number in LastSearchSequenceMatch, which
    /// the items' filters compare with CurrentlyAppliedSearchSequence.
    /// </summary>
    public class PModSearch : INotifyPropertyChanged
    {
        private readonly PModNavigationRoot navigationRoot;
        private string searchTerm;
        private int sequence;
        private CancellationTokenSource searchCancellation;

        public PModSearch(PModNavigationRoot navigationRoot)
        {
            this.navigationRoot = navigationRoot;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setting it starts the search; a blank term shows every item again. A search still
        /// running when the term changes is cancelled.
        /// </summary>
        public string SearchTerm
        {
            get => this.searchTerm;
            set
            {
                if (value == this.searchTerm) return;
                this.searchTerm = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SearchTerm)));
                this.ApplySearch(value);
            }
        }

        /// <summary>
        /// The sequence number of the search the tree shows; null when no search is applied.
        /// </summary>
        public int? CurrentlyAppliedSearchSequence { get; private set; }

        private async void ApplySearch(string term)
        {
            this.searchCancellation?.Cancel();
            var thisSequence = ++this.sequence;
            if (string.IsNullOrWhiteSpace(term))
            {
                this.CurrentlyAppliedSearchSequence = null;
            }
            else
            {
                this.searchCancellation = new CancellationTokenSource();
                IEnumerable<PModMyItem> results;
                try
                {
                    results = await this.navigationRoot.MyItemSearchEngine.Search(term, this.searchCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // A newer term replaced this one while it ran.
                if (thisSequence != this.sequence) return;
                foreach (var item in results)
                {
                    for (var node = item; node != null; node = node.Parent)
                    {
                        node.LastSearchSequenceMatch = thisSequence;
                    }
                }
                this.CurrentlyAppliedSearchSequence = thisSequence;
            }

            await Task.WhenAll(this.navigationRoot.AllItems.Prepend(this.navigationRoot).Select(item => item.RefreshItemsSearchView()).ToList());
        }
    }
}
