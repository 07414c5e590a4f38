using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// An add-on product and the modifications it ships (each with its <see cref="Modification.FilePath"/>).
    /// </summary>
    public class ThirdPartyProduct
    {
        internal ThirdPartyProduct(string name, string description, string logoXaml, IEnumerable<Modification> modifications)
        {
            Name = name;
            Description = description;
            LogoXaml = logoXaml;
            Modifications = modifications;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// XAML text of an image source; may be empty.
        /// </summary>
        public string LogoXaml { get; }

        public IEnumerable<Modification> Modifications { get; }
    }
}
