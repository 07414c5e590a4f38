/*
 * Offers a warning fix that sets the navigation search to a query matching exactly the
 * modification's full identifier. The constructor finds that search by walking up from the
 * modification to the nearest PModNavigationRoot. It listens to the search through the weak event
 * manager, so the search does not keep this action alive. IsVisible compares the term this action
 * would set with the current term. It is re-announced whenever either the identifier or the search
 * term changes.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions
{
    public class PModSetSearchToIdentifierWarningAction : PModWarningAction, IWeakEventListener
    {
        private readonly PModModification modification;
        private readonly PModSearch navigationSearch;

        internal PModSetSearchToIdentifierWarningAction(PModModification modification)
        {
            this.modification = modification;
            this.modification.PropertyChanged += ModificationPropertyChangedHandler;

            // The modification itself is checked first, then each Parent until null; finding no
            // navigation root is treated as a construction error.
            for (PModMyItem item = modification; item != null; item = item.Parent)
            {
                if (item is PModNavigationRoot navigationRoot)
                {
                    this.navigationSearch = navigationRoot.PModSearch;
                    break;
                }
            }
            if (navigationSearch is null)
            {
                throw new Exception("Unable to locate navigation presentation model for modification: " + modification.GetFullIdentifier());
            }

            WeakPropertyChangedEventManager.AddListener(navigationSearch, this);
        }

        private void ModificationPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(modification.Identifier))
            {
                RaisePropertyChanged(nameof(IsVisible));
                RaisePropertyChanged(nameof(Description));
            }
        }

        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (e is PropertyChangedEventArgs args)
            {
                switch (args.PropertyName)
                {
                    case nameof(PModSearch.SearchTerm): RaisePropertyChanged(nameof(IsVisible)); break;
                }
            }
            // Returning true tells the weak event manager the event was handled; property changes
            // other than SearchTerm raise nothing.
            return true;
        }

        /// <summary>
        /// Hidden once the search already holds exactly this term, so the action disappears after
        /// it has run.
        /// </summary>
        public override bool IsVisible => GetSearchTerm() != navigationSearch.SearchTerm;

        public override string Title => "search";

        public override string Description => "Filters the navigation view on the left to find all modifications with the identifier “" + modification.GetFullIdentifier() + "”";

        public override void Execute()
        {
            navigationSearch.SearchTerm = GetSearchTerm();
        }

        private string GetSearchTerm()
        {
            // Regex.Escape makes the identifier match literally; for example A.B gives
            // FullIdentifier:"/^A\.B$/I", anchored at both ends so longer identifiers containing
            // A.B do not match.
            return "FullIdentifier:\"/^" + Regex.Escape(modification.GetFullIdentifier()) + "$/I\"";
        }
    }
}
