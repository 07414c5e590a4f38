using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    /// <summary>
    /// The choices for updating the voice pack, kept between runs in two files: the user part per
    /// Windows user (local application data) and the data part next to the EditVoicepack database
    /// (common application data), where the updater reads the voice sets.
    /// </summary>
    public class UpdateVoicepackSettings : INotifyPropertyChanged, IDisposable
    {
        private static readonly string UserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltavia", "EditVoicepack", "UpdateVoicepackUser.xml");
        private static readonly string DataFile = Path.Combine(FileDataMapper.DataFolder, "UpdateVoicepackData.xml");

        private readonly UpdateVoicepackSettingsSaveType saveType;
        private bool changeSettings;
        private bool updateAirlinesCfg;

        /// <summary>
        /// The saved settings with one voice set per data storage; applies the saved selection to
        /// the installations.
        /// </summary>
        /// <param name="saveType">The part that <see cref="Dispose"/> saves.</param>
        public UpdateVoicepackSettings(IEnumerable<DataStorage> dataStorages, UpdateVoicepackSettingsSaveType saveType)
        {
            this.saveType = saveType;
            var user = Load(UserFile);
            var data = Load(DataFile);
            // Until the data part was saved once, the wizard shows its settings pages.
            changeSettings = data == null || ((bool?)user?.Attribute("changeSettings") ?? true);
            updateAirlinesCfg = (bool?)user?.Attribute("updateAirlinesCfg") ?? false;
            if (data != null)
            {
                var selected = data.Elements("Selected").Select(element => (string)element.Attribute("folder")).ToList();
                foreach (var fsi in FlightSimInfo.GetFlightSimulatorInstances())
                {
                    fsi.IsSelected = selected.Contains(fsi.FlightSimulatorFolder);
                }
            }
            VoiceSets = dataStorages.Select(ds => new UpdateVoicepackVoiceSet(ds.GvpHandler, FindVoiceSet(data, ds.GvpHandler))).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Whether the wizard shows its settings pages before updating.
        /// </summary>
        public bool ChangeSettings
        {
            get { return changeSettings; }
            set { PropertyChange.Set(this, PropertyChanged, ref changeSettings, value); }
        }

        /// <summary>
        /// Whether the update adds the telephony modifications to the installations' airlines.cfg.
        /// </summary>
        public bool UpdateAirlinesCfg
        {
            get { return updateAirlinesCfg; }
            set { PropertyChange.Set(this, PropertyChanged, ref updateAirlinesCfg, value); }
        }

        public IList<UpdateVoicepackVoiceSet> VoiceSets { get; }

        public void Save(UpdateVoicepackSettingsSaveType saveType)
        {
            if (saveType == UpdateVoicepackSettingsSaveType.UserOnly)
            {
                SystemAccess.WriteAllText(UserFile, new XElement("UpdateVoicepackUser",
                    new XAttribute("changeSettings", ChangeSettings),
                    new XAttribute("updateAirlinesCfg", UpdateAirlinesCfg)).ToString());
            }
            else
            {
                SystemAccess.WriteAllText(DataFile, new XElement("UpdateVoicepackData",
                    FlightSimInfo.GetFlightSimulatorInstances().Where(fsi => fsi.IsSelected).Select(fsi => new XElement("Selected", new XAttribute("folder", fsi.FlightSimulatorFolder))),
                    VoiceSets.Select(voiceSet => voiceSet.ToXml())).ToString());
            }
        }

        /// <summary>
        /// Saves the part given to the constructor.
        /// </summary>
        public void Dispose()
        {
            Save(saveType);
        }

        /// <summary>
        /// The saved voice set of the handler's content family (defaults when none was saved).
        /// </summary>
        internal static UpdateVoicepackVoiceSet LoadVoiceSet(GvpHandler gvpHandler)
        {
            return new UpdateVoicepackVoiceSet(gvpHandler, FindVoiceSet(Load(DataFile), gvpHandler));
        }

        private static XElement Load(string path)
        {
            Telemetry.CollectFileInCaseOfError(path);
            return SystemAccess.FileExists(path) ? XElement.Parse(SystemAccess.ReadAllText(path)) : null;
        }

        private static XElement FindVoiceSet(XElement data, GvpHandler gvpHandler)
        {
            return data?.Elements("VoiceSet").FirstOrDefault(voiceSet => (string)voiceSet.Attribute("gvpContentIdentifier") == gvpHandler.GvpContentIdentifier.ToString());
        }
    }
}
