using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Be able to store errors on the two places that the rules are validated.
    /// </summary>
    public class StringAndGvpContentIdentifierKey
    {
        /// <summary>
        /// Initializes an instance of <see cref="StringAndGvpContentIdentifierKey"/>.
        /// </summary>
        /// <param name="identifier">String identifier.</param>
        /// <param name="gvpContentIdentifier">GVP content key.</param>
        public StringAndGvpContentIdentifierKey(string identifier, GvpContentIdentifier gvpContentIdentifier)
        {
            // Pairs a string identifier with a GVP content identifier so that errors from both
            // validation places share one key.
            this.GvpContentIdentifier = gvpContentIdentifier;
            this.StringIdentifier = identifier;
        }

        /// <summary>
        /// Gets the string identifier.
        /// </summary>
        /// <value>The string identifier.</value>
        public string StringIdentifier
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the GVP content identifier.
        /// </summary>
        /// <value>The GVP content identifier.</value>
        public GvpContentIdentifier GvpContentIdentifier
        {
            get;
            private set;
        }

        /// <summary>
        /// Equal only when both parts are equal; the GvpContentIdentifier comparison uses ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            var validationKey = obj as StringAndGvpContentIdentifierKey;
            return validationKey != null
                && validationKey.GvpContentIdentifier == GvpContentIdentifier
                && validationKey.StringIdentifier == StringIdentifier;
        }

        public override int GetHashCode()
        {
            // StringIdentifier must not be null, or hashing throws.
            return StringIdentifier.GetHashCode() * 31 + GvpContentIdentifier.GetHashCode();
        }

    }
}
