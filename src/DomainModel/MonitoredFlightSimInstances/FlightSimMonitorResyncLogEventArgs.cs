using System;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// A class to hold resync log information.
    /// </summary>
    public class FlightSimMonitorResyncLogEventArgs : EventArgs
    {

        /// <summary>
        /// Gets a log text to be emitted to the log window.
        /// </summary>
        public string Log { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlightSimMonitorResyncLogEventArgs"/> class.
        /// </summary>
        /// <param name="log">Log content string to be emitted.</param>
        public FlightSimMonitorResyncLogEventArgs( string log )
        {
            // The text is stored as given; no null check or trimming happens here, so a null log
            // reaches the log window as null.
            Log = log;
        }
    }
}
