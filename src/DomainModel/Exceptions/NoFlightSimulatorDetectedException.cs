using System;

namespace Jaltavia.EditVoicepack.DomainModel.Exceptions
{
    /// <summary>
    /// No supported flight simulator was found in a folder. The report tells each condition that
    /// was checked and whether it was met.
    /// </summary>
    [Serializable]
    internal class NoFlightSimulatorDetectedException : Exception
    {
        public NoFlightSimulatorDetectedException(string fsRootPath, string report)
            : this(fsRootPath, report, null)
        {
        }

        public NoFlightSimulatorDetectedException(string fsRootPath, string report, Exception inner)
            : base("No supported flight simulator was detected in " + fsRootPath + Environment.NewLine + report, inner)
        {
            this.FsRootPath = fsRootPath;
            this.Report = report;
        }

        public string FsRootPath { get; private set; }

        public string Report { get; private set; }
    }
}
