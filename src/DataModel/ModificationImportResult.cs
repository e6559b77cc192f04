namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Represents the result of an attempt to import a modification / staging file.
    /// </summary>
    internal class ModificationImportResult
    {
        /// <summary>
        /// Initialises a new instance of <see cref="ModificationImportResult"/> for an imported unsigned modification.
        /// </summary>
        internal ModificationImportResult(Modification mod, string path)
        {
            Modification = mod;
            FilePath = path;
            // Back-link so the modification can reach its own import result; a modification passed
            // to a second constructor call ends up pointing only at the newer result.
            mod.ImportResult = this;
        }

        /// <summary>
        /// Initialises a new instance of <see cref="ModificationImportResult"/> for an imported signed modification.
        /// </summary>
        internal ModificationImportResult(Modification mod, string developerName, string developerDescription, string developerWebsite, string developerLogoXaml, string productName, string productDescription, string productWebsite, string productLogoXaml, string modFilePath)
        {
            Modification = mod;
            DeveloperName = developerName;
            DeveloperDescription = developerDescription;
            DeveloperWebsite = developerWebsite;
            DeveloperLogoXaml = developerLogoXaml;
            ProductName = productName;
            ProductDescription = productDescription;
            ProductWebsite = productWebsite;
            ProductLogoXaml = productLogoXaml;
            FilePath = modFilePath;
            // Back-link, as in the unsigned constructor, so the modification can reach its signer
            // details.
            mod.ImportResult = this;

            // Only this constructor sets the flag, so a result from the unsigned constructor
            // always has IsSigned false.
            IsSigned = true;
        }

        /// <summary>
        /// Gets the imported <see cref="Modification"/>.
        /// </summary>
        public Modification Modification { get; private set; }

        /// <summary>
        /// Gets the validation error, if the import process fails.
        /// </summary>
        public string ValidationError { get; internal set; }

        /// <summary>
        /// The developer and product members are set only by the signed constructor and stay null
        /// for unsigned imports.
        /// </summary>
        public string DeveloperName { get; private set; }
        public string DeveloperDescription { get; private set; }
        public string DeveloperWebsite { get; private set; }
        public string DeveloperLogoXaml { get; private set; }
        public string ProductName { get; private set; }
        public string ProductDescription { get; private set; }
        public string ProductWebsite { get; private set; }
        public string ProductLogoXaml { get; private set; }
        public bool IsSigned { get; }
        /// <summary>
        /// Get-only, so the source path is fixed once either constructor has run.
        /// </summary>
        public string FilePath { get; }
    }
}
