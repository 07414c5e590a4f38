using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;

using Jaltavia.EditVoicepack.Client.Extensions;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client
{
    ///<summary>
    ///Extended text box that supports displaying a "search" image when the box is empty and an "erase" image when the box is not empty.
    ///</summary>
    ///<remarks>
    ///The existing template is modified at runtime, which allows the XAML template to continue to work in the designer.
    ///</remarks>
    public class SearchTextBox: TextBox
    {
        ///<summary>Stores the template once it is generated.</summary>
        private static ControlTemplate templateHack;

        ///<summary>Indicates whether the template has been previously generated.</summary>
        private static bool templateHackGenerated;

        ///<summary>The "search" image.</summary>
        private Image magnifyingGlassImage;

        ///<summary>The "erase" image.</summary>
        private Image deleteImage;

        ///<summary>Initializes a new instance of the <see cref="SearchTextBox"/> class.</summary>
        public SearchTextBox()
        {
            // The template is replaced on Loaded, once the default template exists to be
            // serialized.
            this.Loaded += (sender, args) => this.UpdateTemplate();
        }

        ///<summary>Occurs when the <see cref="P:System.Windows.Controls.TextBox.Text" /> property changes.</summary>
        ///<param name="e">Event data for the event.</param>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (this.magnifyingGlassImage == null)
            {
                // The images exist only after the rebuilt template is applied. Until then the
                // lookup returns null and is retried on the next text change.
                this.magnifyingGlassImage = this.GetChildrenOfType<Image>().FirstOrDefault(i => i.Name == "MagnifyingGlassIcon");
            }

            if (this.deleteImage == null)
            {
                this.deleteImage = this.GetChildrenOfType<Image>().FirstOrDefault(i => i.Name == "DeleteIcon");
                if (this.deleteImage != null)
                {
                    // This handler is attached only once because deleteImage stays cached
                    // afterwards. Clearing the text re-enters OnTextChanged, which swaps the icons
                    // back.
                    this.deleteImage.MouseLeftButtonDown += (sender, args) => this.Text = string.Empty;
                }
            }

            if (this.magnifyingGlassImage != null)
            {
                // Exactly one of the two icons is visible: the magnifying glass when empty, the
                // delete icon otherwise.
                this.magnifyingGlassImage.Visibility = string.IsNullOrEmpty(this.Text) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (this.deleteImage != null)
            {
                this.deleteImage.Visibility = !string.IsNullOrEmpty(this.Text) ? Visibility.Visible : Visibility.Collapsed;
            }

            base.OnTextChanged(e);
        }

        ///<summary>Updates the template.</summary>
        private void UpdateTemplate()
        {
            try
            {
                if (templateHackGenerated == false)
                {
                    // The flag is set before the work, so a failure is not retried for every box.
                    // templateHack then stays null and boxes keep the default template.
                    templateHackGenerated = true;

                    // FIRST - serialize the existing template to XAML.
                    var originalTemplateXaml = new StringBuilder();
                    using (var writer = new System.IO.StringWriter(originalTemplateXaml))
                    {
                        // Serializing the template to XAML lets it be edited as XML and parsed
                        // back into a new template.
                        XamlWriter.Save(this.Template, writer);
                    }

                    // 1. parse the hacked control
                    var xdoc = XDocument.Parse(originalTemplateXaml.ToString());

                    // 2. look for node that contains the root of the hack
                    XNamespace xmlns = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
                    // If no ScrollViewer named PART_ContentHost exists, rootElement is null. The
                    // next line then throws, and the error is logged below.
                    var rootElement = xdoc.Descendants(xmlns + "ScrollViewer")
                        .FirstOrDefault(e => (string)e.Attribute("Name") == "PART_ContentHost");
                    var parent = rootElement.Parent;

                    // 3. remove the ScrollViewer node to use later
                    rootElement.Remove();
                    // The x namespace is needed for x:Name, which OnTextChanged uses to find the
                    // two images.
                    XNamespace xNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

                    // 4. create the new root node
                    parent.Add(new XElement(xmlns + "DockPanel",
                        new XElement(xmlns + "Image",
                            new XAttribute(xNamespace + "Name", "MagnifyingGlassIcon"),
                            new XAttribute("Source", "{StaticResource ZoomIcon}"),
                            new XAttribute("DockPanel.Dock", "Right"),
                            new XAttribute("Width", "14"),
                            new XAttribute("Margin", "2")),
                        new XElement(xmlns + "Image",
                            new XAttribute(xNamespace + "Name", "DeleteIcon"),
                            new XAttribute("Source", "{StaticResource DeleteSimpleIcon}"),
                            new XAttribute("DockPanel.Dock", "Right"),
                            new XAttribute("Visibility", "Collapsed"),
                            new XAttribute("Width", "10"),
                            new XAttribute("Margin", "4")),
                        rootElement));

                    // 5. add relevant attributes to the root node to work with the new root node
                    rootElement.Add(new XAttribute("VerticalAlignment", "center"));

                    // 6. generate a new control from new xaml.
                    templateHack = (ControlTemplate)XamlReader.Parse(xdoc.ToString());
                }

                // The rebuilt template is static and shared by every SearchTextBox created
                // afterwards.
                if (templateHack != null)
                {
                    this.Template = templateHack;
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }
        }
    }
}
