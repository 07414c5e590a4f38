using System;
using System.IO;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.Tests
{
    /// <summary>
    /// The base of test classes whose tests each run against a fresh troubleshooting folder
    /// (<see cref="machine"/>), so what the program keeps on the machine lands there; afterwards
    /// the installations are reloaded without it.
    /// </summary>
    public abstract class FreshMachine : IDisposable
    {
        protected readonly string machine = Directory.CreateTempSubdirectory("evp").FullName;
        private readonly string previousTroubleShootFolder = SystemAccess.TroubleShootFolder;

        protected FreshMachine()
        {
            SystemAccess.TroubleShootFolder = machine;
        }

        public virtual void Dispose()
        {
            SystemAccess.TroubleShootFolder = previousTroubleShootFolder;
            Directory.Delete(machine, true);
            FlightSimInfo.ReloadFlightSimulatorInstances();
        }
    }
}
