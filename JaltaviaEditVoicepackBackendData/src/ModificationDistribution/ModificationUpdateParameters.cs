/*
 * Groups a voice source identifier, an update token, a base URI and a table name as plain string
 * properties.
 */
namespace Jaltavia.EditVoicepack.BackendData.ModificationDistribution
{
    public class ModificationUpdateParameters
    {
        public string VoiceSourceIdentifier { get; set; }

        public string UpdateToken { get; set; }

        public string BaseUri { get; set; }

        public string TableName { get; set; }
    }
}
