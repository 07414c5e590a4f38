namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// One modification read by <see cref="FileDataMapper.Import"/>.
    /// </summary>
    public class ImportResult
    {
        internal ImportResult(Modification modification, string validationError)
        {
            Modification = modification;
            ValidationError = validationError;
        }

        /// <summary>
        /// Why the modification cannot be imported; null when it can.
        /// </summary>
        public string ValidationError { get; }

        /// <summary>
        /// The modification read, in no group; also set when <see cref="ValidationError"/> is.
        /// </summary>
        public Modification Modification { get; }
    }
}
