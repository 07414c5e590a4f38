using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.PresentationModel;

namespace Jaltavia.EditVoicepack.Client.Controls
{
    /// <summary>
    /// A tooltip that shows the PModToolTipContentWithHints in its DataContext: the main text in
    /// bold, then one bulleted line per hint.
    /// </summary>
    public class ToolTipWithHintsControl : ToolTip
    {
        public ToolTipWithHintsControl()
        {
            var main = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            main.SetBinding(TextBlock.TextProperty, nameof(PModToolTipContentWithHints.Main));
            var hints = new ItemsControl { ItemStringFormat = "\u2022 {0}" };
            hints.SetBinding(ItemsControl.ItemsSourceProperty, nameof(PModToolTipContentWithHints.Hints));
            var panel = new StackPanel { MaxWidth = 400 };
            panel.Children.Add(main);
            panel.Children.Add(hints);
            this.Content = panel;
        }
    }
}
