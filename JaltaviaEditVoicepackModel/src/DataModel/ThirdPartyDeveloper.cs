using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A maker of simulator add-ons that ship modifications.
    /// </summary>
    public class ThirdPartyDeveloper
    {
        internal ThirdPartyDeveloper(string name, IList<ThirdPartyProduct> products)
        {
            Name = name;
            Products = products;
        }

        public string Name { get; }

        /// <summary>
        /// The add-on folders give neither a description nor a logo (XAML of an image source).
        /// </summary>
        public string Description => null;

        public string LogoXaml => null;

        public IList<ThirdPartyProduct> Products { get; }
    }
}
