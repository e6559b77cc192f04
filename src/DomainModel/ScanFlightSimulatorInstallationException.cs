using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// A scan of the flight simulator installations failed. Keeps the scan log and the paths that
    /// were being scanned when it failed, innermost first.
    /// </summary>
    [Serializable]
    internal class ScanFlightSimulatorInstallationException : Exception
    {
        public ScanFlightSimulatorInstallationException(string message, string log, IEnumerable<string> paths, Exception inner)
            : base(message, inner)
        {
            this.Log = log;
            this.Paths = new List<string>(paths).AsReadOnly();
        }

        public string Log { get; private set; }

        public IList<string> Paths { get; private set; }
    }
}
