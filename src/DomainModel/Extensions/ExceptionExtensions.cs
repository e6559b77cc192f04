using System;
using System.Runtime.ExceptionServices;

namespace Jaltavia.EditVoicepack.DomainModel.Extensions
{
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// Throws the exception again on this thread, keeping the stack trace of the thread it was
        /// first thrown on.
        /// </summary>
        public static void Rethrow(this Exception exception)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
