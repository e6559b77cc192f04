/*
 * Reads one aircraft.cfg-like file twice with IniFileContent.Read. With true, section and key
 * names come back upper-cased, and the regex filter is matched against those upper-cased names,
 * dropping [Sound]. With false and a null filter, every section keeps its written name. Values
 * keep their case either way.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Monitor
{
    public class IniFileContentTests
    {
        [Fact]
        public void SectionsAreUpperCasedBeforeTheFilterAndAMissingFileThrows()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "[General]\r\natc_type=Cessna\r\n[fltsim.0]\r\nAtc_Airline=Skyway\r\n[Sound]\r\nengine=1\r\n");

                var filtered = IniFileContent.Read(path, true, new Regex(@"^((GENERAL)|(FLTSIM\.\d+))$"));
                var asWritten = IniFileContent.Read(path, false, null);

                Assert.Equal(new[] { "GENERAL", "FLTSIM.0" }, filtered.Keys);
                Assert.Equal("Skyway", filtered["FLTSIM.0"]["ATC_AIRLINE"]);
                Assert.Equal(new[] { "General", "fltsim.0", "Sound" }, asWritten.Keys);
                Assert.Equal("Skyway", asWritten["fltsim.0"]["Atc_Airline"]);
                // A missing file throws Win32Exception, not FileNotFoundException.
                Assert.Throws<Win32Exception>(() => IniFileContent.Read(path + ".missing", true, null));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
