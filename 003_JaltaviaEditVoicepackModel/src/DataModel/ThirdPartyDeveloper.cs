using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A maker of simulator add-ons that ship modifications.
    /// </summary>
    public class ThirdPartyDeveloper
    {
        internal ThirdPartyDeveloper(string name, string description, string logoXaml, IList<ThirdPartyProduct> products)
        {
            Name = name;
            Description = description;
            LogoXaml = logoXaml;
            Products = products;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// XAML text of an image source; may be empty.
        /// </summary>
        public string LogoXaml { get; }

        public IList<ThirdPartyProduct> Products { get; }
    }
}
