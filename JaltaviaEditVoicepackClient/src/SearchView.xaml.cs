using System.Windows.Controls;

namespace Jaltavia.EditVoicepack.Client
{
    ///<summary>View with the search box above the navigator.</summary>
    public partial class SearchView: UserControl
    {
        ///<summary>Initializes a new instance of the <see cref="SearchView"/> class.</summary>
        public SearchView()
        {
            // This loads the XAML layout; the view has no other code-behind.
            this.InitializeComponent();
        }
    }
}
