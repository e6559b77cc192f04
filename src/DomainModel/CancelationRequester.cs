using System;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Used to indicate cancelation of an operation in the dataobjects.
    /// </summary>
    public class CancelationRequester
    {
        /// <summary>
        /// Static instance for <see cref="None"/>.
        /// </summary>
        private static CancelationRequester none = null;

        /// <summary>
        /// The cancelation state.
        /// Can't lock on simple property access, see "Threading in C#" by Joseph Albahari for details.
        /// </summary>
        private volatile bool isCancelationRequested = false;

        /// <summary>
        /// Gets a <see cref="CancelationRequester"/> that will never request cancelation.
        /// Will be the same instance every time.
        /// </summary>
        /// <value>An instance of <see cref="CancelationRequester"/> that will never request cancelation.</value>
        public static CancelationRequester None
        {
            get
            {
                // Lazily created; the check and the assignment are not locked together, so
                // concurrent first calls may each see their own instance.
                if (none == null)
                {
                    none = new CancelationRequester();
                }
                return none;
            }
        }

        /// <summary> 
        /// Gets a value indicating whether cancelation was requested.
        /// </summary>
        /// <value><c>true</c> if cancelation was requested; otherwise, <c>false</c>.</value>
        public bool IsCancelationRequested
        {
            get
            {
                return isCancelationRequested;
            }
        }

        /// <summary>
        /// Sets the <see cref="IsCancelationRequested"/> to <value>true</value>.
        /// </summary>
        public void RequestCancelation()
        {
            // One-way: nothing in this class resets the flag, so a requester cannot be reused
            // after cancelling.
            isCancelationRequested = true;
        }

        /// <summary>
        /// Throws an <see cref="OperationCanceledException"/> if <see cref="IsCancelationRequested"/> was set <value>true</value> by <see cref="RequestCancelation"/>.
        /// </summary>
        /// <exception cref="OperationCanceledException">Thrown if <see cref="IsCancelationRequested"/> was set to <value>true</value>.</exception>
        /// <example>System.OperationCanceledException</example>
        public void ThrowIfCancelationRequested()
        {
            if (isCancelationRequested)
            {
                // Callers check at points where stopping is allowed, so cancelling takes effect
                // only when such a check runs.
                throw new OperationCanceledException();
            }
        }
    }
}
