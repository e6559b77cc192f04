/*
 * Exception type whose messages report a registry key that could not be opened or a value that
 * could not be read from it. Each constructor builds its message from the key and optional value
 * name, with or without an inner cause, and the protected constructor restores instances during
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Jaltavia.EditVoicepack.ThirdPartyInstaller
{
    [Serializable]
    public class RegistryException : Exception
    {
        private const string defaultMessage = "Unable to open registry key";

        public RegistryException() : base(defaultMessage) { }

        public RegistryException(string registryKey) : base("Unable to open registry key: " + registryKey) { }

        /// <summary>
        /// The format puts valueName first and registryKey second, so ("Software\\X", "Path") reads
        /// "Unable to read the value Path from registry key Software\\X".
        /// </summary>
        public RegistryException(string registryKey, string valueName) :
            base(string.Format("Unable to read the value {0} from registry key {1}", valueName, registryKey)) { }

        public RegistryException(string registryKey, string valueName, Exception inner) :
            base(string.Format("Unable to read the value {0} from registry key {1}", valueName, registryKey), inner) { }

        public RegistryException(string registryKey, Exception inner) : base("Unable to open registry key: " + registryKey, inner) { }

        public RegistryException(Exception inner) : base(defaultMessage, inner) { }

        /// <summary>
        /// Required for [Serializable] exceptions so the message and inner exception are rebuilt
        /// from SerializationInfo.
        /// </summary>
        protected RegistryException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }
}
