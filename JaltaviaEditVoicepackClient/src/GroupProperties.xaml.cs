using System.Windows;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// Edits a group's title and description; the caller fills and reads the two text boxes and
    /// applies them when the dialog returns true.
    /// </summary>
    public partial class GroupProperties : Window
    {
        public GroupProperties()
        {
            InitializeComponent();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
