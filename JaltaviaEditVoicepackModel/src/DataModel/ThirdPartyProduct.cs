using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// An add-on product and the modifications it ships (each with its <see cref="Modification.FilePath"/>).
    /// </summary>
    public class ThirdPartyProduct
    {
        internal ThirdPartyProduct(string name, IEnumerable<Modification> modifications)
        {
            Name = name;
            Modifications = modifications;
        }

        public string Name { get; }

        /// <summary>
        /// The add-on folders give neither a description nor a logo (XAML of an image source).
        /// </summary>
        public string Description => null;

        public string LogoXaml => null;

        public IEnumerable<Modification> Modifications { get; }
    }
}
