/*
 * Reports the outcome of a voicepack update: a null exception means success, and any other
 * exception is the failure, with cancellation detected from its inner exception.
 */
using System;

namespace Jaltavia.EditVoicepack.ThirdPartyInstaller
{
    public class VoicepackUpdateCompletedEventArgs : EventArgs
    {
        private Exception exception;

        public VoicepackUpdateCompletedEventArgs(Exception e) 
        {
            exception = e;
        }

        public bool Success
        {
            get
            {
                return exception == null;
            }
        }

        /// <summary>
        /// Only InnerException is checked, so an OperationCanceledException passed in directly
        /// gives false, while one wrapped inside another exception gives true.
        /// </summary>
        public bool WasCanceled
        {
            get
            {
                if (exception == null)
                    return false;
                else if (exception.InnerException is OperationCanceledException)
                    return true;
                else
                    return false;
            }
        }

        public Exception Exception
        {
            get
            {
                return exception;
            }
        }
    }

}
