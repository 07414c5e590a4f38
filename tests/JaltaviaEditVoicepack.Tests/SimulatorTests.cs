/*
 * Tests how FlightSimInfo finds installations: none on a fresh machine, the StandIn copy through
 * the fallback, one added by hand in an earlier run, and one named by a registry value in a
 * troubleshooting folder. FlightSimMonitor is run under PumpedContext. The callbacks it posts then
 * run only when the test pumps them, so the test can step through its aircraft.cfg scan and its
 * reaction to a changed file and wait on them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class SimulatorTests : FreshMachine
    {
        [Fact]
        public void Reload_FindsNothingWithoutInstallation_AndTheStandInThroughTheFallback()
        {
            FlightSimInfo.ReloadFlightSimulatorInstances();
            // A fresh machine with no fallback set lists no installation.
            Assert.Empty(FlightSimInfo.GetFlightSimulatorInstances());

            var folder = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            FlightSimInfo.SetFallbackFlightSimulatorInstallation(folder);
            FlightSimInfo.ReloadFlightSimulatorInstances();

            var fsi = Assert.Single(FlightSimInfo.GetFlightSimulatorInstances());
            Assert.Equal(folder, fsi.FlightSimulatorFolder);
            // The definition's Id and its GvpContentIdentifier are separate values: this
            // installation is FSX, while its voice pack content is FS9.
            Assert.Equal("FSX", fsi.FlightSimulatorDefinition.Id);
            Assert.Equal(GvpContentIdentifier.FS9, fsi.FlightSimulatorDefinition.GvpContentIdentifier);
            // An installation found through the fallback is not marked as auto-detected.
            Assert.False(fsi.IsAutoDetected);
        }

        [Fact]
        public void Reload_ListsAnInstallationAddedByHandInALaterRun()
        {
            var folder = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            // GetFlightSimulatorInstances returns the live list, so adding to it registers the
            // installation by hand.
            var instances = FlightSimInfo.GetFlightSimulatorInstances();
            instances.Add(new FlightSimInfo(folder));
            // A later run starts with an empty list.
            instances.Clear();

            // Reload must bring the hand-added folder back from what was kept when it was added,
            // since the list itself was emptied.
            FlightSimInfo.ReloadFlightSimulatorInstances();

            // The assert reads the same list object, so Reload refills that list rather than
            // handing out a new one.
            Assert.Equal(folder, Assert.Single(instances).FlightSimulatorFolder);
        }

        [Fact]
        public void Monitor_ListsWhatTheStandInAircraftNeed_AndFollowsAChangedAircraftCfg()
        {
            var folder = StandIn.CopyTo(Path.Combine(machine, "FlightSimulator"));
            FlightSimInfo.SetFallbackFlightSimulatorInstallation(folder);
            var ui = new PumpedContext();
            var previousContext = SynchronizationContext.Current;
            // The monitor's posted work now queues in the PumpedContext; the previous context is
            // put back in finally so it does not leak into other tests.
            SynchronizationContext.SetSynchronizationContext(ui);
            try
            {
                var monitor = FlightSimMonitor.Instance;
                var required = monitor.RequiredGvpIdentifiers;
                // Identifiers are sorted, so the comparison does not depend on the order in which
                // files were scanned.
                Func<string> models = () => string.Join(", ", required.GetAtcModels(GvpContentIdentifier.FS9).Select(r => r.GvpIdentifier).OrderBy(id => id));
                FlightSimInfo.ReloadFlightSimulatorInstances();

                // The wait needs both the end of loading and at least one entry, so it cannot pass
                // while the list is still empty before the scan starts.
                Assert.True(ui.RunUntil(() => !monitor.IsLoadingAircraftCfgFiles && required.Any()));
                Assert.Equal("AC_MODEL KOALA, AC_MODEL QUOKKA", models());
                Assert.Equal("ATC_NAME WOMBAT", Assert.Single(required.GetAtcTypes(GvpContentIdentifier.FS9)).GvpIdentifier);
                var airline = Assert.IsType<RequiredGvpIdentifierForAircraftCfgEntry>(Assert.Single(required.GetAirlines(GvpContentIdentifier.FS9)));
                Assert.Equal("AIRLINE ZEPHYRAIR", airline.GvpIdentifier);
                // Both aircraft share one airline, so there is a single entry for it that lists
                // both owning aircraft.cfg titles.
                Assert.Equal(new[] { "Wombat Koala Zephyrair", "Wombat Quokka Zephyrair" }, airline.OwningAircractCfgEntries.Select(entry => entry.Title).OrderBy(title => title));

                var quokka = Path.Combine(folder, "SimObjects", "Airplanes", "Quokka", "aircraft.cfg");
                // Rewriting the Quokka aircraft.cfg must make the monitor replace QUOKKA with
                // NUMBAT, while KOALA from the other file stays.
                File.WriteAllText(quokka, File.ReadAllText(quokka).Replace("atc_model=QUOKKA", "atc_model=NUMBAT"));

                Assert.True(ui.RunUntil(() => models().Contains("NUMBAT")));
                Assert.Equal("AC_MODEL KOALA, AC_MODEL NUMBAT", models());
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        [Fact]
        public void TroubleShootFolder_InstallationTheRegistryNamesIsReadFromUnderIt()
        {
            // The folder is a path on the machine's drive root. MapPath gives where it really
            // lives, and the registry file names the unmapped path.
            var folder = SystemAccess.NormalizePathName(Path.Combine(Path.GetPathRoot(machine), "Games", "FSX"));
            StandIn.CopyTo(SystemAccess.MapPath(folder));
            // Registry.txt holds one "key:<tab>value" line per value, the same format
            // RegisteredForUpload writes.
            File.WriteAllText(Path.Combine(machine, "Registry.txt"), @"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0\AppPath:" + "\t" + folder + Environment.NewLine);

            FlightSimInfo.ReloadFlightSimulatorInstances();

            var fsi = Assert.Single(FlightSimInfo.GetFlightSimulatorInstances());
            Assert.Equal(folder, fsi.FlightSimulatorFolder);
            Assert.True(fsi.IsAutoDetected);
            // The named folder does not exist as written, so the installation must have been read
            // through the mapped location.
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// A UI thread's context: what is posted to it runs when the test pumps it.
        /// </summary>
        private sealed class PumpedContext : SynchronizationContext
        {
            /// <summary>
            /// A BlockingCollection lets Post be called from any thread while RunUntil takes the
            /// actions on the test thread.
            /// </summary>
            private readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is queued; Send keeps the base behaviour.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                posted.Add(() => d(state));
            }

            /// <summary>
            /// Runs what is posted until the condition holds; false when nothing came for 10 s.
            /// </summary>
            public bool RunUntil(Func<bool> condition)
            {
                while (!condition())
                {
                    // The 10-second limit applies to each wait for a posted action, not to the
                    // whole run.
                    if (!posted.TryTake(out var action, TimeSpan.FromSeconds(10)))
                    {
                        return false;
                    }
                    action();
                }
                return true;
            }
        }
    }
}
