/*
 * Carries one modification upload as plain strings: voice set, identifier, client version,
 * modification JSON, sources and email address.
 */
namespace Jaltavia.EditVoicepack.BackendData.ModificationDistribution
{
    public class ModificationUpload
    {
        public string VoiceSet { get; set; }

        public string FullIdentifier { get; set; }

        public string ClientVersion { get; set; }

        public string ModificationJson { get; set; }

        public string Sources { get; set; }

        public string EmailAddress { get; set; }
    }
}
