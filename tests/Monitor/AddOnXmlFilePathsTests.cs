/*
 * Lays out a Prepar3D v4 add-ons.cfg under local application data, with three package folders in
 * the temporary folder, and checks which add-on.xml paths GetAddOnXmlFilePaths yields and what it
 * writes to the log. Of all the sections listed, only the Package section pointing at A is
 * expected to yield a path, and only once, though A is listed twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Monitor
{
    /// <summary>
    /// Tests in the same collection run one at a time, since this one writes under the process-wide
    /// application data folder.
    /// </summary>
    [Collection("Machine state")]
    public class AddOnXmlFilePathsTests
    {
        [Fact]
        public void Prepar3Dv4TakesEachPackagePathOfItsAddOnsCfgOnce()
        {
            string cfgFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lockheed Martin", "Prepar3D v4");
            string packages = Path.Combine(Path.GetTempPath(), "evp-packages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cfgFolder);
            foreach (string package in new[] { "A", "B", "C" })
            {
                Directory.CreateDirectory(Path.Combine(packages, package));
            }

            File.WriteAllText(Path.Combine(packages, "A", "add-on.xml"), "<SimBase.Document Type=\"AddOnXml\"/>");
            File.WriteAllText(Path.Combine(packages, "C", "add-on.xml"), "<SimBase.Document Type=\"AddOnXml\"/>");
            // package.1 spells its section and key in other cases, Discovery.0 points at C, whose
            // add-on.xml exists, and Package.2 has no PATH; none of these adds a path.
            File.WriteAllText(Path.Combine(cfgFolder, "add-ons.cfg"),
                "[Package.0]\r\nPATH=" + Path.Combine(packages, "A") + "\r\nTITLE=A\r\n" +
                "[package.1]\r\nPath=" + Path.Combine(packages, "B") + "\r\n" +
                "[Discovery.0]\r\nPATH=" + Path.Combine(packages, "C") + "\r\n" +
                "[Package.2]\r\nTITLE=no path\r\n" +
                "[Package.3]\r\nPATH=" + Path.Combine(packages, "A") + "\r\n");
            try
            {
                var log = new StringBuilder();
                var stack = new Stack<string>();

                List<string> paths = new Prepar3Dv4Definition().GetAddOnXmlFilePaths(log, stack).ToList();

                Assert.Equal(new[] { Path.Combine(packages, "A", "add-on.xml") }, paths);
                Assert.Contains(Path.Combine(packages, "B", "add-on.xml") + ", file not found.", log.ToString());
                Assert.Contains(Path.Combine(packages, "A", "add-on.xml") + ", already processed.", log.ToString());
                // The stack passed in is expected to be empty again once the enumeration ends.
                Assert.Empty(stack);
            }
            finally
            {
                // Removes the whole Lockheed Martin folder, not only the Prepar3D v4 folder.
                Directory.Delete(Path.GetDirectoryName(cfgFolder), true);
                Directory.Delete(packages, true);
            }
        }
    }
}
