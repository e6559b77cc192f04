/*
 * Reads and writes the program's voicepack data files and imports modification packages. Load
 * takes the first existing file from a fixed list of candidates: the current file, its .old
 * backup, then the factory copy in the program folder. It gunzips the file when needed and streams
 * it through ReadFromXml, which rebuilds the groups and modifications for a DataStorage. Save
 * writes a DataStorage with WriteToXml into a gzip temp file and rotates it into place, so a
 * failure between the renames leaves an .old file that Load can fall back on. Import verifies RSA
 * signatures when asked and sends each modification element through the same ReadFromXml path,
 * with a separate converter for the older custom_modification layout. The file names are static
 * state set by SetReviewMode, which the static constructor calls once before any other member
 * runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Instance methods keep no instance state, because every field is static, so all instances
    /// share the file names chosen by SetReviewMode.
    /// </summary>
    public class FileDataMapper
    {
        /// <summary>
        /// XML namespace of every element this class writes. ReadFromXml skips any node outside it,
        /// so an element with the right name in another namespace is ignored.
        /// </summary>
        private const string Ns = "http://www.editvoicepack.com/EditVoicepack/DataFile/1";
        /// <summary>
        /// Public RSA key in the .NET XML key format, holding only a modulus and an exponent.
        /// Import loads it into an RSACryptoServiceProvider and checks each signed modification
        /// against it.
        /// </summary>
        private const string AddonProductPublicKey = "<RSAKeyValue><Modulus>toXsrBsp7IoXkbsIe+Nhz+gvUOoEbFNZGXYusXot/6naaFatvq/uZlrctsv/hea4MCv7aYIaIf0ia/uVrrMI24b4NCW2uvZlUfB9FXWjVFA6V1UubboblWzi+KCQ2pw8XZbHDgLMttZVhPxoBosA+134KycPR+Sqsw9eWgGzUO8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Shared data folder under CommonApplicationData. The current, .old, Updater and
        /// UpdateSettings.xml paths are all built from it.
        /// </summary>
        private static readonly string Folder = Path.Combine(SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EditVoicepackX");
        /// <summary>
        /// These two values are written as minversion: the first on Fsx files, the second on other
        /// voice sets (see WriteVersionAttributes). On load, ValidateVersion rejects a file whose
        /// minversion is newer than the running assembly.
        /// </summary>
        private static readonly Version MinFsxEvpVersion = new Version("4.0.3.0");
        private static readonly Version MinEvpVersion = new Version("5.5.0.0");
        /// <summary>
        /// Placeholder inside the working file names. GetFileName replaces it with an empty string
        /// for Fsx and with the upper-case identifier otherwise, so one name pattern serves every
        /// voice set.
        /// </summary>
        private static readonly string gvpContentIdentifierToken = "[SOURCEDEFAULTFSX]";
        /// <summary>
        /// Placeholder used only in the factory file name. GetFileName replaces it with the
        /// upper-case identifier for every voice set, Fsx included.
        /// </summary>
        private static readonly string gvpContentIdentifierTokenOriginal = "[SOURCEINCLUDEFSX]";
        /// <summary>
        /// Set only through SetReviewMode. When true, _Review is added to the working file names,
        /// so review mode reads and writes a separate set of files.
        /// </summary>
        internal static bool IsReview { get; private set; }

        /// <summary>
        /// Tab-indented output shared by Save and the export methods. SetLinkedFlightSimulatorPaths
        /// uses the default settings instead.
        /// </summary>
        private static readonly XmlWriterSettings MyXmlWriterSettings = new XmlWriterSettings { Indent = true, IndentChars = "\t" };

        /// <summary>
        /// These names still contain the token. GetFileName resolves it per voice set at load and
        /// save time.
        /// </summary>
        private static string currentFileName;
        private static string previousFileName;
        /// <summary>
        /// Candidate files in priority order. LoadIfAvailable takes the first one that exists, and
        /// Load names the last one (the factory file) when none exist.
        /// </summary>
        private static string[] mainFiles;
        /// <summary>
        /// Candidates for an optional voicepack update, looked up in the Updater subfolder. There
        /// is no factory fallback in this list.
        /// </summary>
        private static string[] updateFiles;

        /// <summary>
        /// Runs before any static or instance member is used, so the name arrays are never null
        /// when Load or Save runs. It also registers the data folder so that its files are
        /// collected if an error is reported.
        /// </summary>
        static FileDataMapper()
        {
            SetReviewMode(false);
            Telemetry.CollectFolderInCaseOfError(Folder, "*.*", true);
        }

        /// <summary>
        /// Rebuilds every file name and candidate array. If it is called between a load and a save,
        /// the save goes to the other mode's files.
        /// </summary>
        public static void SetReviewMode(bool isReview)
        {
            IsReview = isReview;
            string reviewPostFileNameAddition = isReview ? "_Review" : string.Empty;
            // Example: isReview false gives EditVoicepackData[SOURCEDEFAULTFSX].xml.gzip, which
            // GetFileName turns into EditVoicepackData.xml.gzip for Fsx. isReview true inserts
            // _Review just before .xml.gzip.
            currentFileName = "EditVoicepackData" + gvpContentIdentifierToken + reviewPostFileNameAddition + ".xml.gzip";
            // The backup keeps the full current name and appends .old, so Save's rename and the
            // second load candidate use the same name.
            previousFileName = currentFileName + ".old";

            // The factory entry is plain XML next to the executing assembly and uses the other
            // token, so even Fsx gets a suffix there: DataFiles\EditVoicepackDataFSX.xml.
            mainFiles = new[]
            {
                Path.Combine(Folder, currentFileName), // Current - AppData\EditVoicepack
                Path.Combine(Folder, previousFileName), // Old file after failed update
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DataFiles\\EditVoicepackData" + gvpContentIdentifierTokenOriginal + ".xml") // Factory - program folder
            };

            updateFiles = new[]
            {
                Path.Combine(Path.Combine(Folder, "Updater"), currentFileName), // Current - AppData\EditVoicepack\Updater
                Path.Combine(Path.Combine(Folder, "Updater"), previousFileName) // Old file after failed update
            };
        }

        /// <summary>
        /// Resolves both tokens in a path. For Fsx the default token becomes empty and the original
        /// token becomes FSX; for any other identifier both become its upper-case name. A path
        /// without tokens comes back unchanged.
        /// </summary>
        private string GetFileName(string filenameWithToken, GvpContentIdentifier gvpContentIdentifier)
        {
            string fileArea = gvpContentIdentifier.ToString().ToUpperInvariant();
            string contentAreaSymbol = gvpContentIdentifier == GvpContentIdentifier.Fsx ? string.Empty : gvpContentIdentifier.ToString().ToUpperInvariant();

            return filenameWithToken.Replace(gvpContentIdentifierToken, contentAreaSymbol).Replace(gvpContentIdentifierTokenOriginal, fileArea);
        }

        /// <summary>
        /// Returns true when a file was read. For a VoicepackUpdate, a missing update gives false.
        /// For any other load type a missing file throws instead, so that path never returns false.
        /// Parse errors from ReadFromXml propagate in both cases.
        /// </summary>
        public bool Load(DataStorage dataStorage, GvpContentIdentifier gvpContentIdentifier, DataStorageLoadType loadType)
        {
            if (loadType == DataStorageLoadType.VoicepackUpdate)
            {
                // A voicepack update is optional. The content is outside of the program folder,
                // so it is safe to ignore errors.
                return LoadIfAvailable(dataStorage, updateFiles, gvpContentIdentifier);
            }

            // Tries the current file, then .old, then the factory file.
            if (!LoadIfAvailable(dataStorage, mainFiles, gvpContentIdentifier))
            {
                // All three candidates are missing at this point; the message names the factory
                // file, which is the last candidate.
                string filename = GetFileName(mainFiles[mainFiles.Length - 1], gvpContentIdentifier);
                throw new FileNotFoundException("Missing data file: " + filename, filename);
            }

            return true;
        }

        /// <summary>
        /// Returns false only when none of the resolved paths exists. Once a file is chosen, any
        /// read or parse error is thrown and no later candidate is tried.
        /// </summary>
        private bool LoadIfAvailable(DataStorage dataStorage, string[] files, GvpContentIdentifier gvpContentIdentifier)
        {
            string fileToLoad = null;
            // The first existing file wins even if it is damaged; a corrupt current file is not
            // skipped in favour of .old.
            foreach (string file in files)
            {
                string filename = GetFileName(file, gvpContentIdentifier);
                if (SystemAccess.FileExists(filename))
                {
                    fileToLoad = filename;
                    break;
                }
            }
            if (fileToLoad == null)
            {
                return false;
            }

            // Opened with FileShare.None, so no other handle can open the file while it is parsed.
            using (Stream stream = SystemAccess.CreateFileStream(fileToLoad, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.None))
            {
                GZipStream decompressorStream = null;
                try
                {
                    // Compression is chosen by file name: the .xml.gzip working files are
                    // gunzipped and the factory .xml is read as plain XML.
                    if (Path.GetFileName(fileToLoad).Contains(".gzip"))
                    {
                        decompressorStream = new GZipStream(stream, CompressionMode.Decompress);
                    }

                    // The reader wraps either the decompressor or the raw stream. addToGroups is
                    // true because a full data file links modifications to its groups.
                    using (XmlReader reader = XmlReader.Create(decompressorStream ?? stream))
                    {
                        ReadFromXml(dataStorage, reader, true);
                    }
                }
                finally
                {
                    // Closed explicitly because it is not in a using block; the outer using then
                    // disposes the file stream.
                    if (decompressorStream != null)
                    {
                        decompressorStream.Close();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Overload for a single storage. The modification's voice set must match that storage, or
        /// the import throws.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal IEnumerable<ModificationImportResult> Import(
            DataStorage dataStorage,
            string path,
            bool requiresSignature,
            GvpContentIdentifier inferredContentIdentifier)
        {
            return this.Import(new[] { dataStorage }, path, requiresSignature, inferredContentIdentifier);
        }

        /// <summary>
        /// An iterator: nothing is read until the caller starts enumerating. Errors such as a
        /// missing file, a bad signature or an unknown voice set surface during enumeration,
        /// possibly after earlier results were yielded. Each modification element goes to the
        /// storage whose identifier matches its voiceset attribute, or the inferred identifier when
        /// the attribute is missing. Imported modifications are returned as results and are not
        /// placed in any group.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal IEnumerable<ModificationImportResult> Import(
            IEnumerable<DataStorage> dataStorages,
            string path,
            bool requiresSignature,
            GvpContentIdentifier inferredGvpContentIdentifier)
        {
            // Maps the evp prefix to Ns and sig to the XML-DSig namespace, for the XPath queries
            // below.
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(new XmlDocument().NameTable);
            nsMgr.AddNamespace("evp", Ns);
            nsMgr.AddNamespace("sig", "http://www.w3.org/2000/09/xmldsig#");

            XmlDocument document = new XmlDocument();
            // With no resolver, DTDs and external references in the package are not fetched while
            // it loads.
            document.XmlResolver = null;
            using (FileStream stream = SystemAccess.CreateFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
            {
                document.Load(stream);
            }

            // One SignedXml and one RSA instance are reused; LoadXml replaces the loaded signature
            // for each modification element.
            SignedXml signedXml = new SignedXml(document);
            RSA rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(AddonProductPublicKey);

            // Accepts either a single modification root or a modifications wrapper holding
            // several, which are the two shapes GetModificationXml and GetModificationsXml
            // produce.
            foreach (XmlElement modificationElement in document.SelectNodes("/evp:modification|/evp:modifications/evp:modification", nsMgr))
            {
                string developerName = null,
                    developerDescription = null,
                    developerWebsite = null,
                    developerLogo = null,
                    productName = null,
                    productDescription = null,
                    productWebsite = null,
                    productLogo = null;

                // Developer and product details are read only for signed packages; unsigned ones
                // use the shorter ModificationImportResult constructor.
                if (requiresSignature)
                {
                    developerName = ReadOptionalNodeString(modificationElement, "evp:developer/evp:name", nsMgr);
                    developerDescription = ReadOptionalNodeString(modificationElement, "evp:developer/evp:description", nsMgr);
                    developerWebsite = ReadOptionalNodeString(modificationElement, "evp:developer/evp:website", nsMgr);
                    developerLogo = ReadOptionalElementXmlString(modificationElement, "evp:developer/evp:logo", nsMgr);

                    productName = ReadOptionalNodeString(modificationElement, "evp:product/evp:name", nsMgr);
                    productDescription = ReadOptionalNodeString(modificationElement, "evp:product/evp:description", nsMgr);
                    productWebsite = ReadOptionalNodeString(modificationElement, "evp:product/evp:website", nsMgr);
                    productLogo = ReadOptionalElementXmlString(modificationElement, "evp:product/evp:logo", nsMgr);

                    // The signature must be a direct child of the modification element.
                    XmlElement signature = (XmlElement)modificationElement.SelectSingleNode("sig:Signature", nsMgr);
                    if (signature != null)
                    {
                        signedXml.LoadXml(signature);
                    }

                    // A missing or invalid signature aborts the whole import, not just this
                    // element.
                    if (signature == null || !signedXml.CheckSignature(rsa))
                    {
                        throw new InvalidDataException("The addon package is not signed correctly: " + path);
                    }
                }

                // Reads only this element's subtree, so ReadFromXml sees the modification element
                // as its first start element and takes the version attributes from it.
                using (XmlNodeReader reader = new XmlNodeReader(modificationElement))
                {
                    // Skip everything before the element
                    while (!reader.IsStartElement())
                    {
                        reader.Read();
                    }

                    // Example: voiceset="fsx" parses case-insensitively to Fsx. An empty or
                    // missing attribute falls back to the inferred identifier, and a name that is
                    // not in the enum becomes a FileLoadException.
                    string vs = reader.GetAttribute("voiceset");
                    GvpContentIdentifier vso;
                    if (string.IsNullOrEmpty(vs))
                    {
                        vso = inferredGvpContentIdentifier;
                    }
                    else
                    {
                        try
                        {
                            vso = (GvpContentIdentifier)Enum.Parse(typeof(GvpContentIdentifier), vs, true);
                        }
                        catch (ArgumentException ex)
                        {
                            throw new FileLoadException("Unknown voice set " + vs + " in the file " + path + ". The modification is most likely for a Flight Simulator you do not have installed.", ex);
                        }
                    }

                    // Picks the first storage with that identifier. If none matches, the exception
                    // below ends the enumeration.
                    DataStorage dataStorage = null;
                    foreach (DataStorage ds in dataStorages)
                    {
                        if (ds.GvpContentIdentifier == vso)
                        {
                            dataStorage = ds;
                            break;
                        }
                    }
                    if (dataStorage == null)
                    {
                        throw new FileLoadException("The voice set " + vs + " specified in the file " + path + " is not available. The modification is most likely for a Flight Simulator you do not have installed.");
                    }

                    // addToGroups is false, so groupreference elements are ignored and imported
                    // modifications stay outside every group.
                    IEnumerable<Modification> mods = ReadFromXml(dataStorage, reader, false);
                    foreach (Modification modification in mods)
                    {
                        ModificationImportResult result = !requiresSignature ? new ModificationImportResult(modification, path) : new ModificationImportResult(
                            modification,
                            developerName,
                            developerDescription,
                            developerWebsite,
                            developerLogo,
                            productName,
                            productDescription,
                            productWebsite,
                            productLogo, 
                            path);

                        // Only modifications whose version attributes ValidateVersion did not
                        // recognise are checked against the installed wave files. A failure is
                        // recorded in ValidationError rather than stopping the import.
                        if (modification.ImportedFromUnknownFsVersion)
                        {
                            try
                            {
                                this.ValidateSegments(dataStorage, modification);
                            }
                            catch (Exception ex)
                            {
                                result.ValidationError = ex.GetBaseException().Message;
                            }
                        }

                        yield return result;
                    }
                }
            }

            // Signed packages end here, so the older layout below is only accepted unsigned.
            if (requiresSignature)
            {
                yield break; // the original Edit Voicepack does not support signature of addons
            }

            // The older layout has no voiceset attribute and always maps to the Fsx storage.
            // Without an Fsx storage this pass throws, even when the document holds no such
            // elements.
            DataStorage storage = null;
            foreach (DataStorage ds in dataStorages)
            {
                if (ds.GvpContentIdentifier == GvpContentIdentifier.Fsx)
                {
                    storage = ds;
                    break;
                }
            }
            if (storage == null)
            {
                throw new FileLoadException("The Microsoft Flight Simulator X voice set required to import the file " + path + ". The modification is most likely for a Flight Simulator you do not have installed.");
            }

            // These elements are matched without a namespace. Every converted modification is
            // validated, because this layout carries no version data.
            foreach (XmlElement modificationElement in document.SelectNodes("/custom_voicepack_modifications/custom_modification"))
            {
                ModificationImportResult result = new ModificationImportResult(ImportEvp31CustomModification(storage, modificationElement), path);
                try
                {
                    this.ValidateSegments(storage, result.Modification);
                }
                catch (Exception ex)
                {
                    result.ValidationError = ex.GetBaseException().Message;
                }

                yield return result;
            }
        }

        /// <summary>
        /// Converts one custom_modification element of the older layout into a Modification for the
        /// Fsx voice set. XmlElement.GetAttribute returns an empty string for a missing attribute,
        /// so the string calls never see null. A missing sample or variation attribute on a
        /// sound_segment still makes int.Parse throw.
        /// </summary>
        private Modification ImportEvp31CustomModification(DataStorage dataStorage, XmlElement modElement)
        {
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(modElement.OwnerDocument.NameTable);
            string fullIdentifier = modElement.GetAttribute("identifier");

            // Compared case-insensitively, so "True" and "TRUE" both count.
            bool useVariation = modElement.GetAttribute("use_variation").ToUpperInvariant() == "TRUE";
            int variation = 0;
            if (useVariation)
            {
                // TryParse leaves 0 on failure, and the result is clamped to 0..15: "20" becomes
                // 15, "-3" becomes 0 and "abc" stays 0. When use_variation is not true, the
                // variation stays 0.
                int.TryParse(modElement.GetAttribute("variation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out variation);
                if (variation < 0)
                {
                    variation = 0;
                }

                if (variation > 15)
                {
                    variation = 15;
                }
            }

            ModificationType type = Modification.GetModificationTypeFromFullIdentifier(fullIdentifier);
            string identifier = Modification.GetIdentifierFromFullIdentifier(fullIdentifier);

            // Flagged as coming from an unknown version, the same flag ReadFromXml sets for
            // unrecognised files.
            Modification modification = new Modification(type, identifier, dataStorage, GvpContentIdentifier.Fsx)
            {
                ForceVariation = useVariation,
                Variation = variation,
                ImportedFromUnknownFsVersion = true
            };

            // Author and description come from InnerXml, so any markup inside them is kept. The
            // namespace manager needs no prefixes because these elements have no namespace.
            modification.Author = ReadOptionalElementXmlString(modElement, "author", nsMgr);
            modification.Description = ReadOptionalElementXmlString(modElement, "comment", nsMgr);

            // The phrase comes from the first voice with a non-empty phrase attribute; later
            // voices do not overwrite it.
            foreach (XmlElement voiceElement in modElement.SelectNodes("voices/voice"))
            {
                if (string.IsNullOrEmpty(modification.Phrase))
                {
                    modification.Phrase = voiceElement.GetAttribute("phrase");
                }

                // Segments for each voice are appended to the collection the modification returns
                // for that voice number.
                int voiceNumber = GvpVoiceNameCollection.VoiceNumberFromName(voiceElement.GetAttribute("name"));
                SoundSegmentCollection segments = modification.GetSoundSegments(voiceNumber);
                foreach (XmlElement sElement in voiceElement.SelectNodes("sound_segments/sound_segment"))
                {
                    int start = int.Parse(sElement.GetAttribute("start_sample"), CultureInfo.InvariantCulture);
                    int end = int.Parse(sElement.GetAttribute("end_sample"), CultureInfo.InvariantCulture);
                    int sVariation = int.Parse(sElement.GetAttribute("variation"), CultureInfo.InvariantCulture);
                    string segId = sElement.GetAttribute("identifier");

                    // Only voice number 3 swaps the two suffixes. Example: "X INDY" becomes "X
                    // INTERNATIONAL" and the reverse. Replace changes every occurrence in the
                    // string, not only the suffix.
                    if (voiceNumber == 3)
                    {
                        // Adjust INDY <-> INTERNATIONAL missing equivalency
                        if (segId.EndsWith(" INDY"))
                        {
                            segId = segId.Replace(" INDY", " INTERNATIONAL");
                        }
                        else if (segId.EndsWith(" INTERNATIONAL"))
                        {
                            segId = segId.Replace(" INTERNATIONAL", " INDY");
                        }
                    }

                    // This layout has no source hash, so the segment is created with null.
                    SoundSegment segment = new SoundSegment(segId, sVariation, null)
                    {
                        SampleEnd = end,
                        SampleStart = start
                    };

                    segments.Add(segment);
                }
            }

            return modification;
        }

        /// <summary>
        /// Throws FileLoadException at the first voice in the modification's handler that has no
        /// segments, or at the first segment that ends past the installed wave file's sample
        /// length. Both callers catch every exception and keep only the base message.
        /// </summary>
        private void ValidateSegments(DataStorage dataStorage, Modification mod)
        {
            // Voices come from the modification's handler, so a voice listed there but absent from
            // the imported data counts as missing.
            foreach (string voice in mod.GvpHandler.Voices)
            {
                int voiceNumber = GvpVoiceNameCollection.VoiceNumberFromName(voice);
                SoundSegmentCollection segments = mod.GetSoundSegments(voiceNumber);
                if (segments.Count == 0)
                {
                    throw new FileLoadException("Missing audio fragments for voice " + voice);
                }

                foreach (SoundSegment segment in segments)
                {
                    // The unsigned sample length and the int SampleEnd are compared as long, so the
                    // comparison is signed. A segment must end within the installed wave file.
                    // An unknown identifier or variation throws from the indexer instead, and the
                    // callers turn that into a ValidationError.
                    if (dataStorage.GvpHandler.Identifiers[segment.Identifier][segment.Variation][voiceNumber].GetWaveFile().SampleLength < segment.SampleEnd)
                    {
                        throw new FileLoadException("An audio fragment is not compatible with this version of Flight Simulator.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the node's Value when it is non-empty, otherwise its InnerText. An XPath ending
        /// in an attribute or text node therefore returns that value, while an element, whose Value
        /// is null, returns its text. Returns null when nothing matches.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The original GVP format allows the xml to be missing.")]
        private string ReadOptionalNodeString(XmlNode node, string xpath, XmlNamespaceManager nsMgr)
        {
            XmlNode nameNode = node.SelectSingleNode(xpath, nsMgr);
            if (nameNode != null)
            {
                return string.IsNullOrEmpty(nameNode.Value) ? nameNode.InnerText : nameNode.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns InnerXml rather than text, so child markup is kept. Used for logos and, in the
        /// older layout, for author and comment. Returns null when nothing matches.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The original GVP format allows the xml to be missing.")]
        private string ReadOptionalElementXmlString(XmlNode node, string xpath, XmlNamespaceManager nsMgr)
        {
            XmlNode nameNode = node.SelectSingleNode(xpath, nsMgr);
            if (nameNode != null)
            {
                return nameNode.InnerXml;
            }

            return null;
        }

        /// <summary>
        /// Streaming parser for data files and for single modification elements. It visits every
        /// node once and tracks the current modification, the segment and marker collections of its
        /// current voice, a stack of open groups rooted at the storage, and a map of groups by id
        /// that later groupreference elements look up. Modifications are collected by id and
        /// returned after the whole input is read. LastReceivedUpdatesPartitionKey and special
        /// groups are set on the storage as they are met.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch anything to display the error to the user. Exceptions cannot be rethrown here, because the rest of the startup sequence must still be run over the backup.")]
        private IEnumerable<Modification> ReadFromXml(DataStorage dataStorage, XmlReader reader, bool addToGroups)
        {
            Dictionary<Guid, Modification> modifications = new Dictionary<Guid, Modification>();
            Modification modification = null;

            DateTime timestamp = DateTime.MinValue;
            SoundSegmentCollection segments = null;
            WaveMarkerCollection markers = null;

            Dictionary<Guid, Group> groups = new Dictionary<Guid, Group>();

            // The storage sits at the bottom of the stack, so top-level groups get it as parent.
            // Each non-empty group element pushes, and its end element pops.
            Stack<Group> groupNesting = new Stack<Group>();
            groupNesting.Push(dataStorage);

            // Records whether a root editvoicepack element was seen. Without one, the version data
            // is read from each modification element instead.
            bool evpParsed = false;
            // Starts true because the reader already sits on the first start element, which must
            // be processed before any Read.
            bool needsMove = true;
            // Inverse of ValidateVersion's result, copied onto each modification as
            // ImportedFromUnknownFsVersion.
            bool ignoredWarnings = false;

            // Skip everything before the element
            while (!reader.IsStartElement())
            {
                reader.Read();
            }

            // For Fsx, source_hash is read only from files whose evpversion is at least 5.5.1.1.
            // For other voice sets the 0.0 threshold admits every version.
            Version fileVersion = null;
            Version fsxChangeVersion;
            if (dataStorage.GvpContentIdentifier == GvpContentIdentifier.Fsx)
            {
                fsxChangeVersion = new Version("5.5.1.1");
            }
            else
            {
                fsxChangeVersion = new Version("0.0");
            }
            // Shared by the two string readers, so repeated identifiers, names and texts resolve
            // to one string instance across the whole input.
            Dictionary<string, string> stringLookup = new Dictionary<string, string>();
            bool parsingIgnoredWarnings = false;
            // After ReadElementContentAsString the reader already stands on the node following the
            // element. needsMove makes the loop process that node instead of skipping it with
            // another Read.
            while (needsMove || reader.Read())
            {
                needsMove = false;
                // Whitespace and text nodes have an empty namespace and are skipped here, as is
                // any element from another namespace.
                if (reader.NamespaceURI != Ns)
                {
                    continue;
                }

                // End elements are handled first. IsStartElement is then false for them, so the
                // loop continues.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    switch (reader.LocalName)
                    {
                        case "group":
                            groupNesting.Pop();
                            break;
                        case "modification":
                            // Reapplies the timestamp read from the start element, so the stored
                            // value is the one from the file whatever the assignments in between
                            // did to the property.
                            modification.Timestamp = timestamp;

                            // If two elements carry the same id attribute, the second gets a fresh
                            // Guid so the Add below cannot throw; both modifications are kept.
                            if (modifications.ContainsKey(modification.Id))
                            {
                                modification.Id = Guid.NewGuid();
                            }

                            modifications.Add(modification.Id, modification);
                            modification = null;
                            timestamp = DateTime.MinValue;
                            segments = null;
                            markers = null;
                            break;
                        case "warnings":
                            parsingIgnoredWarnings = false;
                            break;
                    }
                }

                if (!reader.IsStartElement())
                {
                    continue;
                }

                switch (reader.LocalName)
                {
                    case "editvoicepack":
                        // The root element includes information about the data file version
                        ignoredWarnings = !ValidateVersion(reader);

                        dataStorage.LastReceivedUpdatesPartitionKey = reader.GetAttribute("lastReceivedUpdates");
                        evpParsed = true;

                        // evpversion is required here; a missing or malformed value makes the
                        // Version constructor throw.
                        fileVersion = new Version(reader.GetAttribute("evpversion"));

                        // Example: with no voiceset attribute the value is FSX, so an old file
                        // loads into an Fsx storage (whose name upper-cases to FSX) but throws the
                        // mismatch exception below for any other storage.
                        string fileGvpStorageDescriptor = reader.GetAttribute("voiceset");
                        if (string.IsNullOrEmpty(fileGvpStorageDescriptor))
                        {
                            fileGvpStorageDescriptor = "FSX"; // pre-EVP 5.5.0 files always referred to FSX
                        }
                        if (fileGvpStorageDescriptor != dataStorage.GvpContentIdentifier.ToString().ToUpperInvariant())
                        {
                            throw new FileLoadException(string.Format(
                                CultureInfo.CurrentCulture,
                                "Attempting to load data file for {0} but got a datafile for {1}.",
                                dataStorage.GvpContentIdentifier,
                                fileGvpStorageDescriptor));
                        }

                        break;
                    case "group":
                        // The parent is the group currently open, or the storage at top level.
                        Group group = this.LoadGroup(reader, groupNesting.Peek(), dataStorage);
                        groups.Add(group.Id, group);

                        // A self-closing group produces no end element, so pushing it would leave
                        // the stack one level too deep and give later groups the wrong parent.
                        if (!reader.IsEmptyElement)
                        {
                            groupNesting.Push(group);
                        }

                        break;
                    case "modification":
                        // Starts a new current modification. The child elements that follow fill
                        // it until its end element stores it.
                        modification = LoadModificationRootElement(reader, dataStorage);
                        timestamp = modification.Timestamp;

                        // Standalone modification XML, as produced by GetModificationXml and read
                        // by Import, has no editvoicepack root and carries minversion and
                        // evpversion itself.
                        if (!evpParsed)
                        {
                            ignoredWarnings = !ValidateVersion(reader);
                            fileVersion = new Version(reader.GetAttribute("evpversion"));
                        }

                        modification.ImportedFromUnknownFsVersion = ignoredWarnings;
                        break;
                    case "phrase":
                        // Reads the text and moves past the end tag, hence needsMove; the same
                        // holds for author, description and comment.
                        modification.Phrase = ReadElementContentAsString(stringLookup, reader);
                        needsMove = true;
                        break;
                    case "author":
                        modification.Author = ReadElementContentAsString(stringLookup, reader);
                        needsMove = true;
                        break;
                    case "description":
                        modification.Description = ReadElementContentAsString(stringLookup, reader);
                        needsMove = true;
                        break;
                    case "comment":
                        modification.Comment = ReadElementContentAsString(stringLookup, reader);
                        needsMove = true;
                        break;
                    // Only full data loads attach modifications to groups. The idref must name a
                    // group read earlier in the file, which holds because WriteToXml writes all
                    // groups before any modification.
                    case "groupreference":
                        if (!addToGroups)
                        {
                            break;
                        }

                        // Strips the ID prefix the writer puts before the Guid. An idref naming an
                        // unknown group is silently skipped.
                        Guid id = new Guid(reader.GetAttribute("idref").Substring(2));
                        if (!groups.TryGetValue(id, out Group existingGroup))
                        {
                            break;
                        }

                        // The plugin allowed a modification to be in a group multiple times. This is no longer supported.
                        if (!existingGroup.Modifications.Contains(modification))
                        {
                            existingGroup.Modifications.Add(modification);
                        }

                        break;
                    // Switches the target collections for the sound_segment and marker elements
                    // that follow. A non-empty phrase attribute on the voice replaces the phrase
                    // read so far.
                    case "voice":
                        int voiceNumber = GvpVoiceNameCollection.VoiceNumberFromName(reader.GetAttribute("name"));
                        segments = modification.GetSoundSegments(voiceNumber);
                        markers = modification.GetWaveMarkers(voiceNumber);

                        string phraseString = reader.GetAttribute("phrase");
                        if (!string.IsNullOrEmpty(phraseString))
                        {
                            modification.Phrase = phraseString;
                        }

                        break;
                    // variation, start_sample and end_sample are required; int.Parse throws if one
                    // is missing, which aborts the load.
                    case "sound_segment":
                        string s_id = ReadAttributeAsString(stringLookup, reader, "identifier");
                        int variation = int.Parse(reader.GetAttribute("variation"), CultureInfo.InvariantCulture);
                        int s_start = int.Parse(reader.GetAttribute("start_sample"), CultureInfo.InvariantCulture);
                        int s_end = int.Parse(reader.GetAttribute("end_sample"), CultureInfo.InvariantCulture);
                        string hash = null;
                        if (fileVersion >= fsxChangeVersion)
                        {
                            hash = reader.GetAttribute("source_hash");
                        }

                        SoundSegment segment = new SoundSegment(s_id, variation, hash)
                        {
                            SampleEnd = s_end,
                            SampleStart = s_start
                        };

                        segments.Add(segment);

                        break;
                    // The new marker is not kept here; the current voice's marker collection is
                    // passed to its constructor.
                    case "marker":
                        // ReSharper disable once ObjectCreationAsStatement
                        new WaveMarker(
                            int.Parse(reader.GetAttribute("position"), CultureInfo.InvariantCulture),
                            ReadAttributeAsString(stringLookup, reader, "name"),
                            markers);

                        break;
                    // SetIfAvailable decides whether the language is stored. ReadString is used
                    // here, so needsMove is not set.
                    case "phrase_translation":
                        string transCulture = reader.GetAttribute("language");
                        string transPhrase = reader.ReadString();
                        modification.TranslatedPhrases.SetIfAvailable(transCulture, transPhrase);
                        break;
                    // Opens a region in which ignored elements are recorded; the warnings end
                    // element closes it, so an ignored element outside the region is dropped.
                    case "warnings":
                        parsingIgnoredWarnings = true;
                        break;
                    case "ignored":
                        if (parsingIgnoredWarnings)
                        {
                            modification.IgnoredWarnings.Add(reader.ReadString());
                        }

                        break;
                }
            }

            // Load discards this value, while Import yields each entry.
            return modifications.Values;
        }

        /// <summary>
        /// Interns element text through lookup: the first occurrence of a string is stored, and
        /// every later equal string is replaced by that stored instance.
        /// </summary>
        private string ReadElementContentAsString(Dictionary<string, string> lookup, XmlReader xmlReader)
        {
            string str = xmlReader.ReadElementContentAsString();
            if (str == null)
            {
                return str;
            }

            if (!lookup.TryGetValue(str, out string common))
            {
                lookup.Add(str, str);
                common = str;
            }

            return common;
        }

        /// <summary>
        /// Same interning for an attribute value. A missing attribute returns null and is not
        /// stored.
        /// </summary>
        private string ReadAttributeAsString(Dictionary<string, string> lookup, XmlReader xmlReader, string attribute)
        {
            string str = xmlReader.GetAttribute(attribute);
            if (str == null)
            {
                return null;
            }

            if (!lookup.TryGetValue(str, out string common))
            {
                lookup.Add(str, str);
                common = str;
            }

            return common;
        }

        /// <summary>
        /// Throws NotSupportedException when minversion is missing, cannot be parsed, or is newer
        /// than the running assembly. Otherwise it returns true only for the three markers below
        /// and false for anything else, which the caller records as ImportedFromUnknownFsVersion
        /// and which makes Import validate segments.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This seems to be a common pattern at http://msdn.microsoft.com/library/system.version.aspx")]
        private bool ValidateVersion(XmlReader reader)
        {
            string minVersionString = reader.GetAttribute("minversion");
            if (string.IsNullOrEmpty(minVersionString))
            {
                throw new NotSupportedException("Unable to read the data, the required EditVoicepack version is not specified.");
            }

            // The NotSupportedException thrown inside the try is not one of the caught types, so
            // it propagates as it is; only parse failures set this flag.
            bool invalidMinVersion = false;
            try
            {
                Version minVersion = new Version(minVersionString);
                if (minVersion > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "Unable to read the data. Please update to EditVoicepack version {0} or newer.", minVersion));
                }
            }
            catch (ArgumentException)
            {
                invalidMinVersion = true;
            }
            catch (FormatException)
            {
                invalidMinVersion = true;
            }
            catch (OverflowException)
            {
                invalidMinVersion = true;
            }

            if (invalidMinVersion)
            {
                throw new NotSupportedException("Unable to read the data, unrecognized minimum EditVoicepack version specified: " + minVersionString);
            }

            if (reader.GetAttribute("evpversion") == "4.0.3.0")
            {
                // This Voicepack was built specially for the FSX SP1 closed beta
                // It should be fully compatible with the retail version of FSX
                return true;
            }

            // WriteVersionAttributes writes fsversion 10.0 on every Fsx file, so Fsx files written
            // by this class pass here; other voice sets get no fsversion.
            if (reader.GetAttribute("fsversion") == "10.0")
            {
                return true;
            }

            // The 3.1 plugin saved data files for unreleased FSW without specifying voiceset attribute
            // Detect these manually
            if (reader.GetAttribute("voiceset") == "FSW")
            {
                return true;
            }

            // Any other file, for example one for another voice set without fsversion, gets false
            // and its modifications are flagged.
            return false;
        }

        /// <summary>
        /// Creates a Modification from a modification start element. identifier and variation are
        /// required; id, inclusion and timestamp are optional.
        /// </summary>
        private Modification LoadModificationRootElement(XmlReader reader, DataStorage dataStorage)
        {
            // SP1 closed beta produced wrong mod identifiers (no underscore). Strip out the space for backwards compatibility.
            string fullIdentifier = reader.GetAttribute("identifier").Trim();
            // Example: "a b" whose type is not recognised becomes "a_b" before the type and
            // identifier are split out.
            if (Modification.TryGetModificationTypeFromFullIdentifier(fullIdentifier) == null)
            {
                fullIdentifier = fullIdentifier.Replace(" ", "_");
            }

            ModificationType type = Modification.GetModificationTypeFromFullIdentifier(fullIdentifier);
            string identifier = Modification.GetIdentifierFromFullIdentifier(fullIdentifier);
            Modification modification = new Modification(type, identifier, dataStorage, dataStorage.GvpContentIdentifier);

            // Ids are written as ID followed by the Guid, so the first two characters are dropped
            // before parsing.
            string id = reader.GetAttribute("id");
            if (!string.IsNullOrEmpty(id))
            {
                id = id.Substring(2);
                modification.Id = new Guid(id);
            }

            // Only the exact lower-case "true" enables the forced variation, which is the value
            // WriteModificationToXml writes.
            modification.ForceVariation = reader.GetAttribute("use_variation") == "true";
            modification.Variation = int.Parse(reader.GetAttribute("variation"), CultureInfo.InvariantCulture);
            // A missing inclusion means Inclusion.Default. Parsing ignores case, which matches the
            // lower-case value the writer emits.
            modification.Inclusion = (Inclusion)Enum.Parse(typeof(Inclusion), reader.GetAttribute("inclusion") ?? Inclusion.Default.ToString(), true);

            string timestampString = reader.GetAttribute("timestamp");
            if (!string.IsNullOrEmpty(timestampString))
            {
                // The writer's "u" format puts a space between date and time, so a T separator is
                // turned into a space first and both forms parse.
                modification.Timestamp = DateTime.ParseExact(timestampString.Replace('T', ' '), "u", CultureInfo.InvariantCulture);
            }

            return modification;
        }

        /// <summary>
        /// Builds a group from its start element under the given parent. id, inclusion and
        /// timestamp are required, and a missing one throws from Substring, Enum.Parse or
        /// ParseExact. A special attribute also registers the group as that special group on the
        /// storage.
        /// </summary>
        private Group LoadGroup(XmlReader reader, Group parent, DataStorage dataStorage)
        {
            Group group = new Group(reader.GetAttribute("title"), parent)
            {
                Id = new Guid(reader.GetAttribute("id").Substring(2)),
                Description = reader.GetAttribute("description"),
                Inclusion = (Inclusion)Enum.Parse(typeof(Inclusion), reader.GetAttribute("inclusion"), true),
                ChildGroupsExclusive = reader.GetAttribute("childrenexclusive") == "true"
            };

            string special = reader.GetAttribute("special");
            if (!string.IsNullOrEmpty(special))
            {
                dataStorage.SetSpecialGroup((SpecialGroupType)Enum.Parse(typeof(SpecialGroupType), special, true), group);
            }

            string canCreate = reader.GetAttribute("cancreate");
            if (!string.IsNullOrEmpty(canCreate))
            {
                group.CanCreate = (ModificationType)Enum.Parse(typeof(ModificationType), canCreate, true);
            }

            // Unlike modification timestamps, no T replacement is done here, so only the "u"
            // layout parses.
            group.Timestamp = DateTime.ParseExact(reader.GetAttribute("timestamp"), "u", CultureInfo.InvariantCulture);
            return group;
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlWriter copies a writer's Encoding into
        /// the XML declaration. Overriding it makes the generated text declare the given encoding.
        /// </summary>
        private class StringWriterWithEncoding : StringWriter
        {
            private readonly Encoding encoding;

            public StringWriterWithEncoding(StringBuilder builder, Encoding encoding)
                : base(builder)
            {
                this.encoding = encoding;
            }

            public override Encoding Encoding
            {
                get
                {
                    return this.encoding;
                }
            }
        }

        /// <summary>
        /// Exports one modification as standalone XML. No group map is passed, so nothing is
        /// filtered out, and isSave false writes version and voiceset attributes instead of id,
        /// inclusion and timestamp.
        /// </summary>
        internal string GetModificationXml(Modification mod)
        {
            StringBuilder output = new StringBuilder(1024);
            using (StringWriter stringWriter = new StringWriterWithEncoding(output, Encoding.UTF8))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, MyXmlWriterSettings))
                {
                    WriteModificationToXml(xmlWriter, mod, null, false);
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Same export for several modifications under a modifications element, the shape Import's
        /// XPath accepts.
        /// </summary>
        internal string GetModificationsXml(IEnumerable<Modification> mods)
        {
            StringBuilder output = new StringBuilder(4096);
            using (StringWriter stringWriter = new StringWriterWithEncoding(output, Encoding.UTF8))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, MyXmlWriterSettings))
                {
                    xmlWriter.WriteStartElement("modifications", Ns);
                    foreach (Modification modification in mods)
                    {
                        WriteModificationToXml(xmlWriter, modification, null, false);
                    }

                    xmlWriter.WriteEndElement();
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Writes the storage to the main folder, or to the Updater subfolder for a voicepack
        /// update, and creates that folder with open write access when it is new. The data goes to
        /// a .tmp name first and is renamed only once it is complete.
        /// </summary>
        public void Save(DataStorage dataStorage, bool forVoicepackUpdate, bool isLicensed)
        {
            string saveFolder = Folder;
            if (forVoicepackUpdate)
            {
                saveFolder = Path.Combine(Folder, "Updater");
            }

            if (!SystemAccess.DirectoryExists(saveFolder))
            {
                SystemAccess.CreateDirectory(saveFolder);

                // The data file is also used by the installer and advanced users for migration, make it easy for them to replace it with an .ADDON
                SetWriteAccessToAnyone(saveFolder);
            }

            // Example: for Fsx the temp file is EditVoicepackDataFsx.xml.gzip.tmp, while the
            // target resolves to EditVoicepackData.xml.gzip; the temp name uses the identifier
            // exactly as ToString returns it.
            string tempFilename = Path.Combine(saveFolder, "EditVoicepackData" + dataStorage.GvpContentIdentifier.ToString() + ".xml.gzip.tmp");
            try
            {
                // Disposal runs from the inside out: the XmlWriter flushes into the gzip stream,
                // which then writes its trailer into the file, so the temp file is complete when
                // the file stream closes.
                using (FileStream streamToSave =
                    SystemAccess.CreateFileStream(tempFilename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
                {
                    using (GZipStream compressStream = new GZipStream(streamToSave, CompressionMode.Compress))
                    {
                        using (XmlWriter xmlWriter = XmlWriter.Create(compressStream, MyXmlWriterSettings))
                        {
                            WriteToXml(xmlWriter, dataStorage, forVoicepackUpdate, isLicensed);
                        }
                    }
                }

                // Resolved per voice set, and includes the _Review suffix when review mode is on.
                string currentFilePath = Path.Combine(saveFolder, GetFileName(currentFileName, dataStorage.GvpContentIdentifier));
                string oldFilePath = Path.Combine(saveFolder, GetFileName(previousFileName, dataStorage.GvpContentIdentifier));

                // The current file becomes .old before the temp file takes its name. If the second
                // rename fails, Load still finds the .old candidate.
                if (SystemAccess.FileExists(currentFilePath))
                {
                    // Grab the directory this saved file will go into, and remove any older version - usually in case of
                    // a failed update.
                    if (SystemAccess.FileExists(oldFilePath))
                    {
                        SystemAccess.DeleteFile(oldFilePath);
                    }

                    // Rename the previous file
                    SystemAccess.MoveFile(currentFilePath, oldFilePath);
                }

                // Rename the temp file to a run-time file
                SystemAccess.MoveFile(tempFilename, currentFilePath);

                //Delete the old file
                if (SystemAccess.FileExists(oldFilePath))
                {
                    // Reached only after the new file is in place, so a backup remains only while
                    // a save is running or after one has failed.
                    SystemAccess.DeleteFile(oldFilePath);
                }
            }
            finally
            {
                // Delete the temp file if we exited prematurely
                if (SystemAccess.FileExists(tempFilename))
                {
                    // After a successful rename the temp file no longer exists, so this only
                    // removes leftovers after an exception.
                    SystemAccess.DeleteFile(tempFilename);
                }
            }
        }

        /// <summary>
        /// Replaces UpdateSettings.xml in the Updater folder with one
        /// linked_flightsimulator_installations element per path, in the evp namespace. The
        /// document is built in memory and written in a single call.
        /// </summary>
        public static void SetLinkedFlightSimulatorPaths(IEnumerable<string> paths)
        {
            string saveFolder = Path.Combine(Folder, "Updater");
            string updateSettingsFile = Path.Combine(saveFolder, "UpdateSettings.xml");
            if (!SystemAccess.DirectoryExists(saveFolder))
            {
                SystemAccess.CreateDirectory(saveFolder);
                SetWriteAccessToAnyone(saveFolder);
            }

            // The UTF-8 writer makes the declaration match the UTF-8 bytes that WriteAllText
            // produces.
            StringBuilder output = new StringBuilder();
            using (StringWriter stringWriter = new StringWriterWithEncoding(output, Encoding.UTF8))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("evp", "update_settings", Ns);

                    foreach (string path in paths)
                    {
                        xmlWriter.WriteElementString("linked_flightsimulator_installations", Ns, path);
                    }

                    xmlWriter.WriteEndElement();
                }
            }

            SystemAccess.WriteAllText(updateSettingsFile, output.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Checks only that the file exists, not that it parses.
        /// </summary>
        public static bool DoesUpdateSettingsExists
        {
            get
            {
                string saveFolder = Path.Combine(Folder, "Updater");
                string updateSettingsFile = Path.Combine(saveFolder, "UpdateSettings.xml");

                return SystemAccess.FileExists(updateSettingsFile);
            }
        }

        /// <summary>
        /// Returns an empty list when the settings file is missing or is not well-formed XML. Paths
        /// from the current format are kept only if the directory exists and are then normalised;
        /// paths from the older format are added as written.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The settings file is optional.")]
        public static IEnumerable<string> GetLinkedFlightSimulatorPaths()
        {
            string saveFolder = Path.Combine(Folder, "Updater");
            string updateSettingsFile = Path.Combine(saveFolder, "UpdateSettings.xml");

            if (!SystemAccess.FileExists(updateSettingsFile))
            {
                return new string[0];
            }

            XmlDocument input = new XmlDocument();
            input.XmlResolver = null;
            try
            {
                using (FileStream stream = SystemAccess.CreateFileStream(updateSettingsFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
                {
                    input.Load(stream);
                }
            }
            catch (XmlException ex)
            {
                // This is an old file that should be deleted later. At the moment, we can't call the user settings from here.
                Telemetry.TrackException(ex);

                return new string[0];
            }

            List<string> paths = new List<string>();
            foreach (XmlElement pathElement in input.DocumentElement.GetElementsByTagName("linked_flightsimulator_installations", Ns))
            {
                // Paths to directories that do not exist are dropped without notice.
                if (SystemAccess.DirectoryExists(pathElement.InnerText))
                {
                    paths.Add(SystemAccess.NormalizePathName(pathElement.InnerText));
                }
            }

            // EVP 5.1 presented the Flight Simulator setup as a list, we need to add all selected ones as well
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
            nsMgr.AddNamespace("ns", "http://www.editvoicepack.com/EditVoicepack/UpdateSettings/1");
            // The older format has its own namespace. Only installations marked selected
            // contribute, and paths already in the list are skipped.
            foreach (XmlAttribute selectedPath in input.SelectNodes("/ns:UpdateSettings/ns:Installations/ns:Installation[@selected='true']/@path", nsMgr))
            {
                if (!paths.Contains(selectedPath.Value))
                {
                    paths.Add(selectedPath.Value);
                }
            }

            // Read-only wrapper, so callers cannot change the list.
            return paths.AsReadOnly();
        }

        /// <summary>
        /// Adds an Allow rule granting Modify to the world SID on the folder, inherited by its
        /// subfolders and files; the existing rules are kept.
        /// </summary>
        private static void SetWriteAccessToAnyone(string folderPath)
        {
                DirectorySecurity acl = SystemAccess.GetAccessControl(folderPath);
                FileSystemAccessRule accRule =
                    new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                acl.AddAccessRule(accRule);
                SystemAccess.SetAccessControl(folderPath, acl);
        }

        /// <summary>
        /// Writes the root element with its version, update key and voiceset attributes, then all
        /// groups, then the modifications. Groups come first because writing them fills
        /// groupModificationLists, which WriteModificationToXml needs to decide which modifications
        /// to write and which groupreference elements to emit.
        /// </summary>
        private void WriteToXml(XmlWriter writer, DataStorage dataStorage, bool forVoicepackUpdate, bool isLicensed)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("evp", "editvoicepack", Ns);
            this.WriteVersionAttributes(writer, dataStorage.GvpContentIdentifier);
            if (!string.IsNullOrEmpty(dataStorage.LastReceivedUpdatesPartitionKey))
            {
                writer.WriteAttributeString("lastReceivedUpdates", dataStorage.LastReceivedUpdatesPartitionKey);
            }

            writer.WriteAttributeString("voiceset", dataStorage.GvpContentIdentifier.ToString().ToUpperInvariant());

            // For an unlicensed voicepack update, the output adds an evaluation group and takes
            // its modifications from GetAllModificationsAdjustedForEvaluation. Otherwise the
            // storage's groups and modifications are written as they are.
            bool overrideModifications = forVoicepackUpdate && !isLicensed;

            IEnumerable<Modification> modifications;
            IEnumerable<Group> groups;
            // Created on every save but written only in the evaluation case.
            Group evaluationGroup = new EvaluationGroup(dataStorage);
            if (overrideModifications)
            {
                groups = new List<Group>(dataStorage.Groups);
                ((List<Group>)(object)groups).Add(evaluationGroup);

                modifications = dataStorage.GetAllModificationsAdjustedForEvaluation(evaluationGroup);
            }
            else
            {
                modifications = dataStorage.AllModifications;
                groups = dataStorage.Groups;
            }

            // Maps each modification id to the ids of all groups that contain it; it is filled
            // while the groups are written.
            Dictionary<Guid, List<Guid>> groupModificationLists = new Dictionary<Guid, List<Guid>>();
            this.WriteGroupsToXml(writer, groups, groupModificationLists);

            writer.WriteStartElement("modifications", Ns);

            foreach (Modification modification in modifications)
            {
                WriteModificationToXml(writer, modification, groupModificationLists, true);
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Writes one modification element. With a group map, a modification in no group is skipped
        /// entirely; without one, as in the export methods, every modification is written. isSave
        /// chooses between data-file attributes and standalone version attributes, and decides
        /// whether ignored warnings are saved.
        /// </summary>
        private void WriteModificationToXml(XmlWriter writer, Modification modification, Dictionary<Guid, List<Guid>> groupModificationLists, bool isSave)
        {
            // Groups are always saved in the local machine-specific data file, but not in the voicepack update
            if (groupModificationLists != null)
            {
                // Example: a modification that belongs to no written group has no key in the map,
                // so it produces no output and is absent from the saved file.
                if (!groupModificationLists.ContainsKey(modification.Id) || groupModificationLists[modification.Id].Count == 0)
                {
                    return;
                }
            }

            writer.WriteStartElement("evp", "modification", Ns);
            writer.WriteAttributeString("identifier", modification.FullIdentifier);
            writer.WriteAttributeString("use_variation", modification.ForceVariation ? "true" : "false");
            writer.WriteAttributeString("variation", modification.Variation.ToString(CultureInfo.InvariantCulture));

            // id, inclusion and timestamp are written for the data file; ReadFromXml reads the id
            // back by dropping the ID prefix.
            if (isSave)
            {
                writer.WriteAttributeString("id", "ID" + modification.Id);
                writer.WriteAttributeString("inclusion", modification.Inclusion.ToString().ToLowerInvariant());
                writer.WriteAttributeString("timestamp", modification.Timestamp.ToString("u", CultureInfo.InvariantCulture));
            }
            else
            {
                // Standalone output carries minversion and evpversion so that ReadFromXml can
                // validate it without a root element.
                this.WriteVersionAttributes(writer, modification.GvpContentIdentifier);
                writer.WriteAttributeString("voiceset", modification.GvpContentIdentifier.ToString().ToUpperInvariant());
            }

            // A null property still produces an empty element, which reads back as an empty
            // string.
            writer.WriteElementString("phrase", Ns, modification.Phrase);
            writer.WriteElementString("author", Ns, modification.Author);
            writer.WriteElementString("description", Ns, modification.Description);
            writer.WriteElementString("comment", Ns, modification.Comment);

            WriteGroupsReferences(writer, modification, groupModificationLists);
            WriteVoices(writer, modification);
            WriteTranslatedPhrases(writer, modification);
            if (isSave)
            {
                this.WriteIgnoredWarnings(writer, modification);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Leaves out the warnings wrapper when there is nothing to write, so an empty region never
        /// reaches the file.
        /// </summary>
        private void WriteIgnoredWarnings(XmlWriter writer, Modification modification)
        {
            if (modification.IgnoredWarnings == null || modification.IgnoredWarnings.Count == 0)
            {
                return;
            }

            writer.WriteStartElement("warnings", Ns);
            foreach (string warning in modification.IgnoredWarnings)
            {
                writer.WriteElementString("ignored", Ns, warning);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a groupreferences wrapper with one idref for each group id recorded for the
        /// modification; nothing is written when the map has no entry for it.
        /// </summary>
        private static void WriteGroupsReferences(XmlWriter writer, Modification modification, Dictionary<Guid, List<Guid>> groupModificationLists)
        {
            if (groupModificationLists != null && groupModificationLists.ContainsKey(modification.Id))
            {
                writer.WriteStartElement("groupreferences", Ns);
                foreach (Guid identifier in groupModificationLists[modification.Id])
                {
                    writer.WriteStartElement("groupreference", Ns);
                    writer.WriteAttributeString("idref", "ID" + identifier);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one voice element per defined voice number, with its segments and, if there are
        /// any, its markers. source_hash is written only when the segment has one.
        /// </summary>
        private static void WriteVoices(XmlWriter writer, Modification modification)
        {
            writer.WriteStartElement("voices", Ns);
            foreach (int voiceNo in modification.DefinedVoiceNumbers)
            {
                string voiceName = GvpVoiceNameCollection.VoiceNameFromNumber(voiceNo);
                SoundSegmentCollection segments = modification.GetSoundSegments(voiceNo);
                WaveMarkerCollection markers = modification.GetWaveMarkers(voiceNo);

                if (segments.Count == 0)
                {
                    continue; // Not sure how this happens, but it fails to write an invalid XML when it does
                }

                writer.WriteStartElement("voice", Ns);
                writer.WriteAttributeString("name", voiceName);

                writer.WriteStartElement("sound_segments", Ns);
                foreach (SoundSegment segment in segments)
                {
                    writer.WriteStartElement("sound_segment", Ns);
                    writer.WriteAttributeString("identifier", segment.Identifier);
                    writer.WriteAttributeString("variation", segment.Variation.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("start_sample", segment.SampleStart.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("end_sample", segment.SampleEnd.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(segment.Hash))
                    {
                        writer.WriteAttributeString("source_hash", segment.Hash);
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                // The markers wrapper appears only when the voice has markers.
                if (markers.Count > 0)
                {
                    writer.WriteStartElement("markers", Ns);
                    foreach (WaveMarker marker in markers)
                    {
                        writer.WriteStartElement("marker", Ns);
                        writer.WriteAttributeString("position", marker.Position.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("name", marker.Name);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// The wrapper element is opened on the first non-empty translation, so a modification with
        /// none writes nothing.
        /// </summary>
        private static void WriteTranslatedPhrases(XmlWriter writer, Modification modification)
        {
            bool wroteAnyTranslations = false;
            foreach (TranslatableText trans in modification.TranslatedPhrases.NonEmpty)
            {
                if (!wroteAnyTranslations)
                {
                    wroteAnyTranslations = true;
                    writer.WriteStartElement("phrase_translations", Ns);
                }

                writer.WriteStartElement("phrase_translation", Ns);
                writer.WriteAttributeString("language", trans.LanguageCode);
                writer.WriteString(trans.Text);
                writer.WriteEndElement();
            }

            if (wroteAnyTranslations)
            {
                writer.WriteEndElement();
            }
        }

        private void WriteVersionAttributes(XmlWriter writer, GvpContentIdentifier gvpContentIdentifier)
        {
            writer.WriteAttributeString(
                "evpversion",
                Assembly.GetExecutingAssembly().GetName().Version.ToString());

            if (gvpContentIdentifier == GvpContentIdentifier.Fsx)
            {
                writer.WriteAttributeString("minversion", MinFsxEvpVersion.ToString());

                // Backwards compatibility with SDK beta for out-of-date Addon Factory installations. This attribute is not needed by EVP 5.5
                writer.WriteAttributeString("fsversion", "10.0");
            }
            else
            {
                writer.WriteAttributeString("minversion", MinEvpVersion.ToString());
            }
        }

        /// <summary>
        /// Writes the given groups recursively, nesting child groups inside their parent element,
        /// which is the nesting ReadFromXml rebuilds with its stack. A group without child groups
        /// becomes a self-closing element, which is why ReadFromXml checks IsEmptyElement before
        /// pushing.
        /// </summary>
        private void WriteGroupsToXml(XmlWriter writer, IEnumerable<Group> groups, Dictionary<Guid, List<Guid>> groupModificationLists)
        {
            writer.WriteStartElement("groups", Ns);
            foreach (Group group in groups)
            {
                writer.WriteStartElement("group", Ns);
                writer.WriteAttributeString("id", "ID" + group.Id);
                writer.WriteAttributeString("title", group.Title);
                writer.WriteAttributeString("description", group.Description);
                writer.WriteAttributeString("inclusion", group.Inclusion.ToString().ToLowerInvariant());
                if (group.ChildGroupsExclusive)
                {
                    writer.WriteAttributeString("childrenexclusive", "true");
                }

                writer.WriteAttributeString("timestamp", group.Timestamp.ToString("u", CultureInfo.InvariantCulture));

                if (group.CanCreate != ModificationType.Undefined)
                {
                    writer.WriteAttributeString("cancreate", group.CanCreate.ToString().ToLowerInvariant());
                }

                // Asks each group's storage whether the group is special; EvaluationGroup
                // overrides Storage so that this call also works for it.
                SpecialGroupType? specialGroupType = group.Storage.GetSpecialGroupType(group);
                if (specialGroupType != null)
                {
                    writer.WriteAttributeString("special", specialGroupType.ToString());
                }

                if (group.Groups.Count > 0)
                {
                    this.WriteGroupsToXml(writer, group.Groups, groupModificationLists);
                }

                writer.WriteEndElement();

                // We just saved this group, so use its unique identifier for the modifications to refer to it later
                foreach (Modification mod in group.Modifications)
                {
                    // Runs after the group element is closed, and the shared map collects group
                    // ids across the whole recursion. Example: a modification in groups A and B
                    // ends up with a list holding both ids, which are later written as two
                    // groupreference elements.
                    if (!groupModificationLists.TryGetValue(mod.Id, out List<Guid> modificationGroupIdentifiers))
                    {
                        modificationGroupIdentifiers = new List<Guid>();
                        groupModificationLists.Add(mod.Id, modificationGroupIdentifiers);
                    }

                    modificationGroupIdentifiers.Add(group.Id);
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Group that is written only in unlicensed update saves. Its fixed Guid gives it the same
        /// id on every save, so groupreference idrefs that point to it stay the same between files.
        /// </summary>
        private class EvaluationGroup : Group
        {
            private readonly DataStorage storage;

            public EvaluationGroup(DataStorage storage)
                : base("Autogenerated evaluation group", null)
            {
                this.storage = storage;
                this.Id = new Guid("e91c9a34-37ab-41d6-83f2-76afa1a2fe42");
            }

            /// <summary>
            /// Returns the storage passed to the constructor, which WriteGroupsToXml needs for
            /// GetSpecialGroupType; the base constructor received a null parent.
            /// </summary>
            public override DataStorage Storage
            {
                get { return this.storage; }
            }
        }
    }
}
