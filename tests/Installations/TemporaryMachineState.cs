using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Jaltavia.EditVoicepack.Tests.Installations
{
    /// <summary>
    /// Under Mono, points this test process's registry (HKLM) and its roaming and local
    /// application data folders at a temporary folder before any test runs, and removes it when
    /// the tests' application domain or the process ends. Mono fixes the registry's folder on
    /// first use, so a test could not move it later.
    /// </summary>
    internal static class TemporaryMachineState
    {
        [ModuleInitializer]
        internal static void PointAtTemporaryFolder()
        {
            if (Path.DirectorySeparatorChar == '\\')
            {
                return;
            }

            string folder = Path.Combine(Path.GetTempPath(), "evp-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            EventHandler removeFolder = delegate
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            };
            AppDomain.CurrentDomain.DomainUnload += removeFolder;
            AppDomain.CurrentDomain.ProcessExit += removeFolder;
        }
    }
}
