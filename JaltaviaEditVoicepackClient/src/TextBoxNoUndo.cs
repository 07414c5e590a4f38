using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.Client.Extensions;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// A text box whose own undo history is kept to one step, and whose Undo and Redo commands are
    /// sent on to the containing Window, guarded by the shared undo buffer. When each instance
    /// loads, it swaps in a template built once for all instances. That template comes from
    /// serializing the standard template to XAML and wrapping its content host in a DockPanel. The
    /// panel adds a faded label on the left that shows PrependedText. If the build throws, the
    /// exception goes to telemetry and boxes keep their standard template.
    /// </summary>
    public class TextBoxNoUndo : TextBox
    {
        /// <summary>
        /// Bound by the rewritten template's label. A null or empty value hides the label through
        /// the visibility converter.
        /// </summary>
        public static readonly DependencyProperty PrependedTextProperty =
            DependencyProperty.Register("PrependedText", typeof(string), typeof(TextBoxNoUndo), new UIPropertyMetadata(null));

        /// <summary>
        /// Shared by every instance. It is built from the template of the first box that loads.
        /// </summary>
        static ControlTemplate templateHack = null;
        /// <summary>
        /// Set before the build starts, so a failed build is never retried. templateHack then stays
        /// null.
        /// </summary>
        static bool templateHackGenerated;

        CommandBinding undoBinding;
        CommandBinding redoBinding;

        public TextBoxNoUndo()
        {
            // Keeps the built-in history to one step, because undo requests are handled by the
            // window rather than by the text box.
            UndoLimit = 1;
            Loaded += (sender, args) => { UpdateTemplate(); };
        }

        public string PrependedText
        {
            get { return (string)GetValue(PrependedTextProperty); }
            set { SetValue(PrependedTextProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // The bindings are created only once, on the first text change; a null undoBinding
            // marks that they are still missing.
            if (undoBinding == null)
            {
                undoBinding = new CommandBinding(ApplicationCommands.Undo, UndoExecuted, CanUndoExecute);
                redoBinding = new CommandBinding(ApplicationCommands.Redo, RedoExecuted, CanRedoExecute);
                CommandBindings.Add(undoBinding);
                CommandBindings.Add(redoBinding);
            }

            base.OnTextChanged(e);
        }

        void UndoExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            using (args.CreateTelemetryCommandContext("Undo"))
            {
                // Walks visual parents up to the nearest Window. The command is then re-executed
                // with that window as target, so the window's undo handling runs instead of the
                // text box's.
                var parent = VisualTreeHelper.GetParent(this);

                while (parent != null)
                {
                    if (parent is Window)
                    {
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
                ApplicationCommands.Undo.Execute(null, (Window)parent);
            }
        }

        void RedoExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            using (args.CreateTelemetryCommandContext("Redo"))
            {
                // Same walk as for Undo, but it raises Redo on the window.
                var parent = VisualTreeHelper.GetParent(this);

                while (parent != null)
                {
                    if (parent is Window)
                    {
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
                ApplicationCommands.Redo.Execute(null, (Window)parent);
            }
        }

        void CanUndoExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Marking the query handled stops it here. Whether Undo is enabled depends only on the
            // shared undo buffer.
            e.Handled = true;
            e.CanExecute = MainForm.Instance.UndoBuffer.CanUndo;
        }

        void CanRedoExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = MainForm.Instance.UndoBuffer.CanRedo;
        }

        void UpdateTemplate()
        {
            try
            {
                // Only the first call builds the template. Later calls just apply the cached
                // result.
                if (!templateHackGenerated)
                {
                    templateHackGenerated = true;

                    var builder = new StringBuilder();

                    using (var writer = new StringWriter(builder))
                    {
                        // XamlWriter turns the current template into XAML text, which is then
                        // edited as XML.
                        XamlWriter.Save(Template, writer);
                    }

                    var doc = XDocument.Parse(builder.ToString());

                    // This is the WPF presentation namespace, needed both to find elements and to
                    // create new ones.
                    var avalonXmlns = (XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml/presentation";

                    // PART_ContentHost is the ScrollViewer that the TextBox fills with its
                    // editable text.
                    var scrollViewer = doc
                        .Descendants(avalonXmlns + "ScrollViewer")
                        .FirstOrDefault(e => (string)e.Attribute("Name") == "PART_ContentHost");

                    var scrollViewerParent = scrollViewer.Parent;
                    scrollViewer.Remove();

                    // The ScrollViewer becomes the last child of a DockPanel, after a label docked
                    // left, so it fills the remaining width. The label's Content and Visibility
                    // bind to PrependedText on the templated box.
                    // StringNotEmptyToVisibilityConverter must be available as a resource wherever
                    // the template is used.
                    scrollViewerParent.Add
                    (
                        new XElement(avalonXmlns + "DockPanel"
                            , new XElement(avalonXmlns + "Label"
                                , new XAttribute("Content", "{Binding RelativeSource={RelativeSource TemplatedParent}, " +
                                    "Path=PrependedText}")
                                , new XAttribute("Visibility", "{Binding RelativeSource={RelativeSource TemplatedParent}, " +
                                    "Path=PrependedText, Converter={StaticResource StringNotEmptyToVisibilityConverter}}")
                                , new XAttribute("DockPanel.Dock", "Left")
                                , new XAttribute("Margin", "2,4,4,4")
                                , new XAttribute("Padding", "0")
                                , new XAttribute("Opacity", ".4")
                                , new XAttribute("VerticalAlignment", "center"))
                            , scrollViewer
                        )
                    );

                    // Centers the text host vertically so it lines up with the centered label.
                    scrollViewer.Add(new XAttribute("VerticalAlignment", "center"));

                    templateHack = (ControlTemplate)XamlReader.Parse(doc.ToString());
                }

                // The cached template is null when the build failed. In that case the box keeps
                // its own template.
                if (templateHack != null)
                {
                    Template = templateHack;
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }
        }
    }
}
