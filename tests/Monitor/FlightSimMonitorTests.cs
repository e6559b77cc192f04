using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Jaltavia.EditVoicepack.Tests.Installations;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Monitor
{
    [Collection("Machine state")]
    public class FlightSimMonitorTests
    {
        [Fact]
        public void RequiredIdentifiersFollowTheAircraftCfgFiles()
        {
            var logs = new List<string>();
            // Log events can arrive on the monitor's threads, so the list is locked both when it
            // is written and when it is read.
            EventHandler<FlightSimMonitorResyncLogEventArgs> onLog = (sender, e) => { lock (logs) logs.Add(e.Log); };
            FlightSimMonitor.ResyncLogAvailable += onLog;
            try
            {
                using (var installation = new TemporaryInstallation())
                {
                    // Reloading makes FlightSimInfo find the installation that the constructor has
                    // just laid out.
                    FlightSimInfo.ReloadFlightSimulatorInstances();
                    FlightSimMonitor monitor = FlightSimMonitor.Instance;
                    RequiredGvpIdentifierMonitor required = monitor.RequiredGvpIdentifiers;
                    var types = required.GetAtcTypes(GvpContentIdentifier.Fsx);
                    var models = required.GetAtcModels(GvpContentIdentifier.Fsx);
                    var airlines = required.GetAirlines(GvpContentIdentifier.Fsx);
                    string jet = installation.PathOf("SimObjects", "Airplanes", "Stand-in Jet", "aircraft.cfg");

                    // Identifiers are compared after an ordinal sort, so each expected list is
                    // written in that order.
                    AssertSoon(monitor, types, "ATC_NAME BOEING", "ATC_NAME CESSNA");
                    AssertSoon(monitor, models, "AC_MODEL B737", "AC_MODEL C172");
                    AssertSoon(monitor, airlines, "AIRLINE JETSTREAM", "AIRLINE SKYWAY");
                    lock (logs)
                    {
                        Assert.Contains(logs, log => log.Contains("simobjectpath line: SimObjectPaths.0="));
                    }

                    // An airline no section uses any more goes; one that another section still uses stays.
                    File.WriteAllText(jet, "[General]\r\natc_type=Boeing\r\natc_model=B737\r\n[fltsim.0]\r\natc_airline=Jetstream\r\n[fltsim.1]\r\natc_airline=Jetstream\r\n");
                    AssertSoon(monitor, airlines, "AIRLINE JETSTREAM");
                    File.WriteAllText(jet, "[General]\r\natc_type=Boeing\r\natc_model=B737\r\n[fltsim.0]\r\natc_airline=Northwind\r\n[fltsim.1]\r\natc_airline=Jetstream\r\n");
                    // Jetstream stays because fltsim.1 still names it.
                    AssertSoon(monitor, airlines, "AIRLINE JETSTREAM", "AIRLINE NORTHWIND");
                    MonitoredSimObjectParentFolder airplanes = monitor.SimObjectParentFolders.Single(
                        folder => folder.Path.StartsWith(installation.Folder, StringComparison.OrdinalIgnoreCase));
                    // The jet and the Cessna are the two aircraft.cfg files in this installation's
                    // Airplanes folder.
                    Assert.Equal(2, airplanes.AircraftCfgFiles.Count);

                    // An aircraft.cfg without a [General] section gives no type or model; a deleted
                    // one takes its type and model away. (Files are written into folders the
                    // watcher already has: Mono's watcher can miss a file made in a new folder.)
                    File.WriteAllText(installation.PathOf("SimObjects", "Airplanes", "Stand-in Cessna", "aircraft.cfg"), "[fltsim.0]\r\ntitle=Glider\r\natc_airline=Soaring\r\n");
                    // Soaring comes in from the Cessna's fltsim.0, and without [General] the
                    // Cessna's type and model leave.
                    AssertSoon(monitor, airlines, "AIRLINE JETSTREAM", "AIRLINE NORTHWIND", "AIRLINE SOARING");
                    AssertSoon(monitor, types, "ATC_NAME BOEING");
                    AssertSoon(monitor, models, "AC_MODEL B737");

                    // A file that cannot be read is reported; once it reads again, the monitor
                    // goes on from where it was.
                    File.WriteAllText(jet, "[General]\r\natc_type=" + new string('B', 70000) + "\r\n");
                    // A type 70,000 characters long is not read, and the monitor's Error turns
                    // non-null; the test fails if that takes more than 20 seconds.
                    Assert.True(SpinWait.SpinUntil(() => monitor.Error != null, TimeSpan.FromSeconds(20)));
                    // With no fltsim sections left in the jet file, Jetstream and Northwind go,
                    // and only the Cessna's Soaring stays.
                    File.WriteAllText(jet, "[General]\r\natc_type=Airbus\r\natc_model=B737\r\n");
                    AssertSoon(monitor, types, "ATC_NAME AIRBUS");
                    AssertSoon(monitor, airlines, "AIRLINE SOARING");
                    Assert.Null(monitor.Error);

                    // With the jet file gone and the Cessna file lacking [General], the type and
                    // model lists end empty.
                    File.Delete(jet);
                    AssertSoon(monitor, types);
                    AssertSoon(monitor, models);
                    AssertSoon(monitor, airlines, "AIRLINE SOARING");
                    Assert.Null(monitor.Error);
                }
            }
            finally
            {
                // The event is static, so the handler is taken off even when an assertion fails.
                FlightSimMonitor.ResyncLogAvailable -= onLog;
            }
        }

        [Fact]
        public void AResyncOnTheUiContextGoesOnWhileTheMonitorReportsToIt()
        {
            using (var installation = new TemporaryInstallation())
            {
                FlightSimInfo.ReloadFlightSimulatorInstances();
                FlightSimMonitor monitor = FlightSimMonitor.Instance;
                // Kept so the finally block can put the shared context back.
                SynchronizationContext previous = DataStorage.SynchronizationContext;
                var reloaded = new ManualResetEventSlim();
                // Runs on the UI context while the monitor waits for it to take the end of loading.
                PropertyChangedEventHandler onChanged = (sender, e) =>
                {
                    // Reloads only once, from inside the notification that loading has ended,
                    // while the monitor is still blocked reporting to the UI context.
                    if (e.PropertyName == "IsLoadingAircraftCfgFiles" && !monitor.IsLoadingAircraftCfgFiles && !reloaded.IsSet)
                    {
                        FlightSimInfo.ReloadFlightSimulatorInstances();
                        reloaded.Set();
                    }
                };
                var ui = new UiThreadContext();
                DataStorage.SynchronizationContext = ui;
                monitor.PropertyChanged += onChanged;
                try
                {
                    // This reload starts the monitor reading. Its IsLoadingAircraftCfgFiles
                    // changes reach onChanged through ui.Send, which blocks the caller until the
                    // UI thread has run them.
                    FlightSimInfo.ReloadFlightSimulatorInstances();
                    // A resync still waiting is let go, so the installation can be removed.
                    if (!reloaded.Wait(TimeSpan.FromSeconds(20)))
                    {
                        // Interrupting the UI thread breaks a wait it is blocked in, so the test
                        // does not hang; the assertion below still fails the test.
                        ui.Thread.Interrupt();
                    }

                    Assert.True(reloaded.IsSet);
                    // After the nested reload, the monitor still ends up with the installation's
                    // two types.
                    AssertSoon(monitor, monitor.RequiredGvpIdentifiers.GetAtcTypes(GvpContentIdentifier.Fsx), "ATC_NAME BOEING", "ATC_NAME CESSNA");
                }
                finally
                {
                    monitor.PropertyChanged -= onChanged;
                    DataStorage.SynchronizationContext = previous;
                }
            }
        }

        /// <summary>
        /// Waits at most 20 seconds for the monitor to be done reading with the list holding the
        /// identifiers expected.
        /// </summary>
        private static void AssertSoon(FlightSimMonitor monitor, EventedList<RequiredGvpIdentifier> list, params string[] expected)
        {
            // SpinUntil returns false on timeout rather than throwing, so the Assert.Equal after
            // it fails and shows the list as it stands.
            SpinWait.SpinUntil(() => !monitor.IsLoadingAircraftCfgFiles && Identifiers(list).SequenceEqual(expected), TimeSpan.FromSeconds(20));
            Assert.Equal(expected, Identifiers(list));
        }

        private static string[] Identifiers(EventedList<RequiredGvpIdentifier> list)
        {
            // ToArray takes a snapshot first, since the monitor may change the list while it is
            // being read.
            return list.ToArray().Select(identifier => identifier.GvpIdentifier).OrderBy(text => text, StringComparer.Ordinal).ToArray();
        }
    }
}
