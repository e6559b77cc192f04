/*
 * Models flight simulator installations and locates the files the voicepack editor reads and
 * writes inside them. GetFlightSimulatorInstances builds a static list under a lock, and only when
 * a reload is flagged. In normal mode the list comes from definition-based detection, linked paths
 * and a fallback folder. In update mode it comes from the linked paths and the path set by
 * InitializeForUpdate. Each instance resolves its definition and picks its original GVP file in
 * the constructor through Updated. Lazy iterator chains read scenery, aircraft, main and
 * add-on.xml configs to yield folders holding .evppck packages, pushing and popping every path on
 * a caller-supplied stack so the top names what is being read.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.ThirdPartyInstaller;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace Jaltavia.EditVoicepack.DataModel
{
	/// <summary>
	/// Represents a flight sim installation.
	/// </summary>
	public class FlightSimInfo
	{
		/// <summary>
		/// The set of detected Flight Simulator installations.
		/// </summary>
		private static readonly EventedList<FlightSimInfo> flightSimulatorInstances = new EventedList<FlightSimInfo>();

		/// <summary>
		/// Determines whether the installations need to be detected again.
		/// </summary>
		private static bool reloadRequired = true;

		/// <summary>
		/// Serializes GetFlightSimulatorInstances, so the check of reloadRequired, the rebuild of
		/// the shared list and the return happen as one step.
		/// </summary>
		private static object lockObject = new object();

		/// <summary>
		/// Matches a whole "texture = value" line, case-insensitively and with optional quotes,
		/// capturing the value in the folder group. For example, texture = "blue" captures blue. A
		/// bare texture= captures an empty value, which SimObjectTextureFolders maps to the plain
		/// Texture folder.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex textureLineRegex =
			new System.Text.RegularExpressions.Regex(
				@"^\s*texture\s*=\s*\""?(?'folder'[^\""]*)\""?\s*$",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase
				| System.Text.RegularExpressions.RegexOptions.Compiled
				| System.Text.RegularExpressions.RegexOptions.CultureInvariant);

		/// <summary>
		/// The root folder of the flight simulator installation.
		/// </summary>
		private DirectoryInfo fsRootDirectory;
		/// <summary>
		/// Set by GetFlightSimulatorInstances when the update path was not among the linked paths
		/// and the list was replaced by that single path.
		/// </summary>
		private bool isLinkedUpdate;

		/// <summary>
		/// Fallback installation used in case detection fails (e.g. to get user input)
		/// </summary>
		private static string fallbackFlightSimulatorInstallation;

		/// <summary>
		/// Indicates whether the original GVP was loaded from an ORBX file renamed as .evp
		/// </summary>
		private bool loadedFromOrbxFsx;

		/// <summary>
		/// Indicates whether the original GVP was loaded from an ORBX file renamed as .BAK
		/// </summary>
		private bool loadedFromOrbxP3Dv4;

		/// <summary>
		/// Whether the installation was autodetected
		/// </summary>
		private bool isAutoDetected;

		/// <summary>
		/// The associated definition of the flight simulator
		/// </summary>
		private readonly FlightSimulatorDefinition flightSimulatorDefinition;

		/// <summary>
		/// The flight simulator path to be used when updating.
		/// </summary>
		private static string flightSimulatorPathForUpdate;

		#region " Constructors "

		/// <summary>
		/// Auto detect installed sim and set up file paths and voice profiles
		/// </summary>
		public FlightSimInfo()
			: this(FindFlightSimDirectory(), false)
		{
		}

		/// <summary>
		/// Set up file paths and voice profiles from paths given in the parameters
		/// </summary>
		public FlightSimInfo(string fsRootPath)
			: this(fsRootPath, false)
		{
		}

		/// <summary>
		/// Set up file paths and voice profiles from paths given in the parameters
		/// </summary>
		public FlightSimInfo(string fsRootPath, bool allowFileUpdate)
		{
			// The root folder must exist, or DirectoryNotFoundException is thrown. Updated, called
			// below, also throws when the definition's sound ATC folder is missing, so
			// construction fails in that case too.
			this.fsRootDirectory = new DirectoryInfo(fsRootPath);
			if (!SystemAccess.DirectoryExists(this.fsRootDirectory.FullName))
			{
				throw new DirectoryNotFoundException("The directory does not exist: " + this.fsRootDirectory.FullName);
			}

			//Normalize the full path.
			fsRootPath = SystemAccess.NormalizePathName(fsRootPath);
			// Resolves the definition for the normalized path. GetFlightSimulatorInstances first
			// calls GetDefinition with false to filter out unsupported folders, and only then
			// constructs an instance.
			this.flightSimulatorDefinition = FlightSimulatorDefinition.GetDefinition(fsRootPath, true);

			//Populate the file names.
			Updated(allowFileUpdate);

			Telemetry.TrackTraceInformation("FlightSimInfo for {0} in {1} created.",
				this.flightSimulatorDefinition.Id, fsRootPath);
		}

		#endregion

		#region " Profile management "

		/// <summary>
		/// Gets or sets a boolean value indicating whether the user has selected the installation.
		/// </summary>
		public bool IsSelected { get; set; }

		/// <summary>
		/// Gets the installation to be used for the given GVP content identifier.
		/// </summary>
		public static FlightSimInfo GetDefaultInstance(GvpContentIdentifier gvpContentIdentifier)
		{
			FlightSimInfo result;
			// The map is rebuilt from the cached installation list on every call. An identifier
			// with no GVP-source installation throws a plain Exception.
			if (!GetDefaultInstancesInternal().TryGetValue(gvpContentIdentifier, out result))
			{
				throw new Exception("No flight simulator is available for the GVP content identifier " +
									gvpContentIdentifier.ToString());
			}
			return result;
		}

		public static IEnumerable<FlightSimInfo> GetDefaultInstances()
		{
			// Yields one installation per content identifier, chosen by the rules in
			// GetDefaultInstancesInternal.
			return GetDefaultInstancesInternal().Values;
		}

		/// <summary>
		/// Tries full titles, then medium titles, then short titles. Each list is deduplicated in
		/// first-seen order and joined as "A, B and C", and the first join no longer than
		/// targetMaxCharacters is returned. For example, if the full join is 40 characters, the
		/// medium join "X and Y" is 7 characters, and the limit is 30, the medium join is returned.
		/// An empty input gives an empty string whenever the limit is zero or more.
		/// </summary>
		public static string GetDisplayString(int targetMaxCharacters, IEnumerable<FlightSimInfo> flightSimInfos)
		{
			List<string> shortTitles = new List<string>();
			List<string> mediumTitles = new List<string>();
			List<string> fullTitles = new List<string>();
			foreach (FlightSimInfo fsi in flightSimInfos)
			{
				var fsd = fsi.flightSimulatorDefinition;
				if (!shortTitles.Contains(fsd.ShortTitle))
				{
					shortTitles.Add(fsd.ShortTitle);
				}
				if (!mediumTitles.Contains(fsd.MediumTitle))
				{
					mediumTitles.Add(fsd.MediumTitle);
				}
				if (!fullTitles.Contains(fsd.FullTitle))
				{
					fullTitles.Add(fsd.FullTitle);
				}
			}
			List<string>[] lists = new List<string>[] { fullTitles, mediumTitles, shortTitles };
			StringBuilder sb = new StringBuilder();
			foreach (List<string> sl  in lists)
			{
				// Clears the previous attempt so each list is measured on its own.
				sb.Length = 0;
				for (int i = 0; i < sl.Count; i++)
				{
					if (i > 0)
					{
						// Only the separator before the last item is " and ", so three titles give
						// "A, B and C" and two give "A and B".
						sb.Append((i == sl.Count - 1) ? " and " : ", ");
					}
					sb.Append(sl[i]);
				}
				if (sb.Length <= targetMaxCharacters)
				{
					return sb.ToString();
				}
			}
			// Reached only when even the short join is over the limit; the builder still holds
			// that join. The result can still exceed targetMaxCharacters.
			return sb.Replace(" and ", " & ").ToString();
		}

		/// <summary>
		/// Groups the autodetected installations by content identifier and returns the one to be used.
		/// </summary>
		private static Dictionary<GvpContentIdentifier, FlightSimInfo> GetDefaultInstancesInternal()
		{
			EventedList<FlightSimInfo> installations = GetFlightSimulatorInstances();
			Dictionary<GvpContentIdentifier, FlightSimInfo> result = new Dictionary<GvpContentIdentifier, FlightSimInfo>();
			foreach (FlightSimInfo simInfo in installations)
			{
				// Installations whose definition is not a GVP source never appear in the map.
				if (simInfo.FlightSimulatorDefinition.IsGvpSource)
				{
					GvpContentIdentifier contentId = simInfo.FlightSimulatorDefinition.GvpContentIdentifier;
					FlightSimInfo current;
					result.TryGetValue(contentId, out current);
					// The first installation per identifier wins unless a later one is selected
					// and the current one is not. Unselected A followed by selected B gives B, but
					// selected A followed by selected B keeps A.
					if (current == null || (simInfo.IsSelected && !current.IsSelected))
					{
						result[contentId] = simInfo;
					}
				}
			}
			return result;
		}

		public static void ReloadFlightSimulatorInstances()
		{
			// Setting the flag before the call makes GetFlightSimulatorInstances rebuild the
			// shared list under its lock.
			reloadRequired = true;
			GetFlightSimulatorInstances();
		}

		/// <summary>
		/// Compares the linked paths with the folders of the selected instances, using ordinal
		/// string equality after sorting. A different count, or any entry that differs, reports
		/// that the selection no longer matches.
		/// </summary>
		public static bool IsReloadRequired
		{
			get
			{
				if (reloadRequired)
				{
					return false;
				}

				//Compare the list of folders
				List<string> linkedFolders = new List<string>(FileDataMapper.GetLinkedFlightSimulatorPaths());
				List<string> expectedFolders = new List<string>();
				foreach (FlightSimInfo fsi in FlightSimInfo.flightSimulatorInstances)
				{
					if (fsi.IsSelected)
					{
						expectedFolders.Add(fsi.FlightSimulatorFolder);
					}
				}
				if (linkedFolders.Count != expectedFolders.Count)
				{
					return true;
				}
				// Sorting both lists makes the comparison independent of order.
				linkedFolders.Sort();
				expectedFolders.Sort();
				for (int i = 0; i < linkedFolders.Count; i++)
				{
					if (linkedFolders[i] != expectedFolders[i])
					{
						return true;
					}
				}

				return false;
			}
		}

		public bool IsLinkedUpdate
		{
			get
			{
				return this.isLinkedUpdate;
			}
		}

		/// <summary>
		/// True when Updated chose either alternate original file, USEnglishBig.evp or
		/// USEnglishBig.gvp.BAK.
		/// </summary>
		public bool LoadedFromOrbx
		{
			get { return this.loadedFromOrbxFsx || this.loadedFromOrbxP3Dv4; }
		}
		

		#endregion

		#region " File methods "

		/// <summary>
		/// Gets the flight simulator installations for this computer including those 
		/// of the linked computers.
		/// </summary>
		public static EventedList<FlightSimInfo> GetFlightSimulatorInstances()
		{
			// Returns the same EventedList instance every time. A rebuild clears and refills it in
			// place, so holders of the list see the new contents and its events.
			lock (lockObject)
			{
				if (reloadRequired)
				{
					Telemetry.TrackTraceInformation("FlightSimInfo.GetFlightSimulatorInstances reload");

					//Clear the reload required flag
					reloadRequired = false;

					//Read the linked flight simulator paths
					List<string> linkedFolders = new List<string>();
					// Linked paths that no longer exist are logged and dropped. The rest are
					// normalized so later Contains checks can match normalized detected paths.
					foreach (string linkedPath in FileDataMapper.GetLinkedFlightSimulatorPaths())
					{
						if (SystemAccess.DirectoryExists(linkedPath))
						{
							Telemetry.TrackTraceInformation("FlightSimInfo.GetFlightSimulatorInstances linkedPath (existing): " + linkedPath);
							linkedFolders.Add(SystemAccess.NormalizePathName(linkedPath));
						}
						else
						{
							Telemetry.TrackTraceInformation("FlightSimInfo.GetFlightSimulatorInstances linkedPath (not existing): " + linkedPath);
						}
					}

					//Detect installations
					List<string> sims = new List<string>();
					bool isLinkedUpdate = false;
					int autodetected = 0;
					bool addExpectedPath = false;
					// Normal mode: sims receives the detected installations first, then each
					// linked folder and the fallback folder not already present.
					if (string.IsNullOrEmpty(FlightSimInfo.flightSimulatorPathForUpdate))
					{
						foreach (FlightSimulatorDefinition definition in FlightSimulatorDefinition.SupportedFlightSimulators)
						{
							string location = definition.DetectFlightSimulatorInstallLocation();
							if (!string.IsNullOrEmpty(location))
							{
								// Trailing NUL characters, which registry string values can carry,
								// are removed before whitespace is trimmed and the existence check
								// runs.
								location = location.TrimEnd(new char[] { '\u0000' }).Trim();
								bool locationExists = SystemAccess.DirectoryExists(location);
								Telemetry.TrackTraceInformation("Detected path for {0} {1}: {2}",
									definition.Id, locationExists ? "existing" : "not existing", location ?? "<NULL>");
								if (!string.IsNullOrEmpty(location) && locationExists)
								{
									location = SystemAccess.NormalizePathName(location);
									// A location reported by several definitions is added once.
									if (!sims.Contains(location))
									{
										sims.Add(SystemAccess.NormalizePathName(location));
									}
								}
							}
						}
						// The detected entries sit at the front of sims. The loop at 366 relies on
						// this order to mark exactly the first autodetected entries as
						// auto-detected.
						autodetected = sims.Count;
						foreach (string linkedFolder in linkedFolders)
						{
							if (!sims.Contains(linkedFolder))
							{
								sims.Add(linkedFolder);
							}
						}
						if (!string.IsNullOrEmpty(fallbackFlightSimulatorInstallation) && !sims.Contains(fallbackFlightSimulatorInstallation))
						{
							sims.Add(fallbackFlightSimulatorInstallation);
						}
					}
					else
					{
						// Update mode: sims starts as the linked paths, unfiltered, and each
						// instance is constructed with allowFileUpdate set to true.
						addExpectedPath = true;
						sims = new List<string>(FileDataMapper.GetLinkedFlightSimulatorPaths());
						bool containsExpectedPath = false;
						foreach (string path in sims)
						{
							// Ignores case and trailing backslashes, so C:\FSX\ matches c:\fsx.
							containsExpectedPath |= FlightSimInfo.flightSimulatorPathForUpdate.ToUpperInvariant().TrimEnd(new char[] { '\\' })
																	== path.ToUpperInvariant().TrimEnd(new char[] { '\\' });
						}
						// When the update path is not linked, it replaces every other location and
						// the instances are flagged as linked updates. Otherwise all linked paths
						// are kept.
						if (!containsExpectedPath)
						{
							//Remove other locations, use only the expected.
							sims.Clear();
							sims.Add(FlightSimInfo.flightSimulatorPathForUpdate);
							isLinkedUpdate = true;
						}
					}

					//Populate the list of linked instances
					flightSimulatorInstances.Clear();
					foreach (string path in sims)
					{
						// Post-decrement: with autodetected at 2, the first two paths get true and
						// the rest false. In update mode it starts at 0, so none are marked.
						bool isAutodetected = autodetected-- > 0;
						//Do not use extra folders that are distributed via linked computers if not supported by EVP.
						if (FlightSimulatorDefinition.GetDefinition(path, false) != null)
						{
							// Only paths with a known definition are constructed; a constructor
							// exception propagates out of the lock.
							FlightSimInfo fsInfo = new FlightSimInfo(path, addExpectedPath);
							fsInfo.isAutoDetected = isAutodetected;
							flightSimulatorInstances.Add(fsInfo);
							// With no linked folders, every instance is selected. Otherwise, only
							// instances whose folder is in the linked list are selected.
							if (linkedFolders.Count == 0 || linkedFolders.Contains(fsInfo.FlightSimulatorFolder))
							{
								fsInfo.IsSelected = true;
							}
							fsInfo.isLinkedUpdate = isLinkedUpdate;
						}
					}
				}
				return flightSimulatorInstances;
			}
		}
		
		/// <summary>
		/// Gets the detected abstraction of the flight simulator.
		/// </summary>
		public FlightSimulatorDefinition FlightSimulatorDefinition
		{
			get { return this.flightSimulatorDefinition; }
		}

		/// <summary>
		/// Gets the flight simulator folder.
		/// </summary>
		public string FlightSimulatorFolder
		{
			// Full path of the DirectoryInfo created in the constructor from the caller's string.
			get { return this.fsRootDirectory.FullName; }
		}

		public bool IsAutoDetected
		{
			get
			{
				return this.isAutoDetected;
			}
		}

		/// <summary>
		/// Get the directory where SoundAtc.dll and related should be.
		/// </summary>
		public string SoundAtcDirectory
		{
			get
			{
				// The root joined with the definition's relative path. Each read also registers
				// the folder's files for error telemetry.
				string result = IOPath.Combine(this.fsRootDirectory.FullName, this.flightSimulatorDefinition.SoundAtcRelativePath);
				Telemetry.CollectFolderInCaseOfError(result, "*.*", true);
				return result;
			}
		}

		/// <summary>
		/// Gets the default GVP file name.
		/// </summary>
		public string VanillaFlightSimInstallGvpFullPath
		{
			get
			{
				return IOPath.Combine(this.SoundAtcDirectory, this.flightSimulatorDefinition.DefaultVoicepackFileName);
			}
		}

		public string CurrentOriginalGvpFullPath { get; set; }

		/// <summary>
		/// Gets the full path of the acceleration GVP file
		/// </summary>
		public string GetAcceleratedVoicepackFile(int acceleration)
		{
			// For example, acceleration 3 gives EvpAccelerated3.gvp in the sound ATC folder.
			return IOPath.Combine(this.SoundAtcDirectory, "EvpAccelerated" + acceleration + ".gvp");
		}

		public string TemporaryAccelerationName
		{
			get
			{
				return IOPath.Combine(this.SoundAtcDirectory, "EvpAccelerating.tmp");
			}
		}

		#endregion

		/// <summary>
		/// Detect where the Flight Simulator directory is.
		/// </summary>
		/// 
		/// <returns>
		/// The Flight Simulator directory.
		/// </returns>
		#region " Find flight sim directory "

		static string FindFlightSimDirectory()
		{
			// Tries the registry first. On any failure, the FlightSimulatorFolder app setting is
			// returned if present; otherwise the registry exception is rethrown. Errors from
			// reading the configuration are swallowed.
			string fsDirPath;

			try
			{
				fsDirPath = FindFlightSimulatorXDirectoryFromRegistry();
			}
			catch (Exception)
			{
				try
				{
					string fsDirPathFromConfig = ConfigurationManager.AppSettings["FlightSimulatorFolder"];
					if (fsDirPathFromConfig != null)
					{
						return fsDirPathFromConfig;
					}
				}
				catch { }
				// A bare throw inside the outer catch rethrows the registry exception, not a
				// configuration error.
				throw;
			}
			return fsDirPath;
		}

		static string FindFlightSimulatorXDirectoryFromRegistry()
		{
			string fsRoot;
			RegistryKey fsRegKey = null;
			// On a 64-bit system the key is read under Wow6432Node, the 32-bit registry view.
			string fullKeyPath = @"SOFTWARE\Microsoft\Microsoft Games\Flight Simulator\10.0";
			if (SystemAccess.Is64Bit)
			{
				fullKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft Games\Flight Simulator\10.0";
			}
			// Used only in RegistryException messages.
			string VoicepackRegKeyDisplayName = @"HKEY_LOCAL_MACHINE\" + fullKeyPath;
			string requiredKeyName = "SetupPath";

			try
			{
				try
				{
					// Opened read-only. A missing key and any failure to open both surface as
					// RegistryException, with the original exception kept as the inner one.
					fsRegKey = Registry.LocalMachine.OpenSubKey(fullKeyPath, false);
					if (fsRegKey == null)
					{
						throw new RegistryException(VoicepackRegKeyDisplayName);
					}
				}
				catch (Exception ex)
				{
					// Keeps the RegistryException thrown just above from being wrapped a second
					// time.
					if (ex is RegistryException)
					{
						throw;
					}
					throw new RegistryException(VoicepackRegKeyDisplayName, ex);
				}

				try
				{
					// The value is cast to string. A non-string value throws InvalidCastException,
					// which the catch below wraps as a RegistryException naming SetupPath.
					fsRoot = (string)fsRegKey.GetValue(requiredKeyName);

					//Handle still found?
					if (fsRoot == null)
					{
						throw new RegistryException(VoicepackRegKeyDisplayName, requiredKeyName);
					}
				}
				catch (Exception ex)
				{
					if (ex is RegistryException)
					{
						throw;
					}
					throw new RegistryException(VoicepackRegKeyDisplayName, requiredKeyName, ex);
				}
			}
			finally
			{
				// The key is closed on every path, including the throwing ones.
				if (fsRegKey != null)
				{
					fsRegKey.Close();
				}
			}

			return fsRoot;
		}

		#endregion

		public string AirlinesCfgFile
		{
			get
			{
				// The definition computes the path from the root. The file is registered for error
				// telemetry on every read.
				string result = FlightSimulatorDefinition.GetAirlinersCfgPath(this.fsRootDirectory.FullName);
				Telemetry.CollectFileInCaseOfError(result);
				return result;
			}
		}

		/// <summary>
		/// Lazily yields the top-level *.evppck files of each folder from
		/// ThirdPartyModificationFolders, skipping and logging folders that do not exist.
		/// Cancellation is checked once per folder. While the caller handles a file, the stack top
		/// is that file with its folder beneath it.
		/// </summary>
		public IEnumerable<string> ThirdPartyModificationFiles(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			log.AppendLine("Flight Simulator path: " + this.FlightSimulatorFolder);

			foreach (string folder in this.ThirdPartyModificationFolders(log, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(folder);
				cancellationRequester.ThrowIfCancelationRequested();
				if (!SystemAccess.DirectoryExists(folder))
				{
					log.AppendLine("Folder not found: " + folder);
					// Pops before continuing so the stack stays balanced for missing folders.
					currentFileNameStack.Pop();
					continue;
				}
				log.AppendLine("Getting files from folder: " + folder);
				foreach (string fileName in SystemAccess.GetFiles(folder, "*.evppck", SearchOption.TopDirectoryOnly))
				{
					currentFileNameStack.Push(fileName);
					log.AppendLine("File: " + fileName);
					Telemetry.CollectFileInCaseOfError(fileName);
					// The pop after a yield runs only when enumeration resumes. A caller that
					// stops early or throws leaves these entries on the stack.
					yield return fileName;
					currentFileNameStack.Pop();
				}
				currentFileNameStack.Pop();
			}
		}

		/// <summary>
		/// Yields, in order: each scenery folder followed by its ATC Modifications subfolder if
		/// present, then each aircraft folder likewise, then the global ATC Modifications tree,
		/// then the folders named in add-on.xml files. Duplicates are not removed.
		/// </summary>
		private IEnumerable<string> ThirdPartyModificationFolders(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			foreach (string sceneryFolder in this.ThirdPartySceneryModificationFolders(log, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(sceneryFolder);
				cancellationRequester.ThrowIfCancelationRequested();
				yield return sceneryFolder;
				// The subfolder path is pushed even when it does not exist and is popped in either
				// case.
				string atcModFolder = IOPath.Combine(sceneryFolder, "ATC Modifications");
				currentFileNameStack.Push(atcModFolder);
				if (SystemAccess.DirectoryExists(atcModFolder))
				{
					yield return atcModFolder;
				}
				currentFileNameStack.Pop();
				currentFileNameStack.Pop();
			}

			foreach (string aircraftFolder in this.ThirdPartyAircraftModificationFolders(log, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(aircraftFolder);
				cancellationRequester.ThrowIfCancelationRequested();
				yield return aircraftFolder;
				string atcModFolder = IOPath.Combine(aircraftFolder, "ATC Modifications");
				currentFileNameStack.Push(atcModFolder);
				if (SystemAccess.DirectoryExists(atcModFolder))
				{
					yield return atcModFolder;
				}
				currentFileNameStack.Pop();
				currentFileNameStack.Pop();
			}

			// backwards compatibility
			foreach (string globalFolder in this.ThirdPartyGlobalModificationsFolder(null, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(globalFolder);
				cancellationRequester.ThrowIfCancelationRequested();
				yield return globalFolder;
				currentFileNameStack.Pop();
			}

			foreach (string additionalModFolder in this.ThirdPartyAddOnXmlEntries(log, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(additionalModFolder);
				cancellationRequester.ThrowIfCancelationRequested();
				yield return additionalModFolder;
				currentFileNameStack.Pop();
			}
		}

		private IEnumerable<string> ThirdPartyGlobalModificationsFolder(string parentFolder,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			// Null or empty means the root's ATC Modifications folder. Recursion yields the
			// existing tree depth-first, each parent before its children.
			if (string.IsNullOrEmpty(parentFolder))
			{
				parentFolder = IOPath.Combine(FlightSimulatorFolder, "ATC Modifications");
			}
			currentFileNameStack.Push(parentFolder);
			if (SystemAccess.DirectoryExists(parentFolder))
			{
				yield return parentFolder;
				foreach (string dir in SystemAccess.GetDirectories(parentFolder, "*.*", SearchOption.TopDirectoryOnly))
				{
					currentFileNameStack.Push(dir);
					cancellationRequester.ThrowIfCancelationRequested();
					foreach (string subDir in this.ThirdPartyGlobalModificationsFolder(dir, currentFileNameStack, cancellationRequester))
					{
						yield return subDir;
					}
					currentFileNameStack.Pop();
				}
			}
			currentFileNameStack.Pop();
		}

		/// <summary>
		/// Contains no yield, so it runs eagerly when reached and returns a list. It collects the
		/// existing folders named by Path elements of EditVoicepackModifications components in each
		/// add-on.xml. Setting XmlResolver to null keeps external resources from being resolved
		/// during loading.
		/// </summary>
		private IEnumerable<string> ThirdPartyAddOnXmlEntries(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			log.AppendLine("Scanning for add-on.xml files");
			List<string> folders = new List<string>();

			foreach (string filePath in this.flightSimulatorDefinition.GetAddOnXmlFilePaths(log, currentFileNameStack))
			{
				currentFileNameStack.Push(filePath);
				cancellationRequester.ThrowIfCancelationRequested();

				log.AppendLine("Found: " + filePath);
				Telemetry.CollectFileInCaseOfError(filePath);
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				try
				{
					using (FileStream inputStream = SystemAccess.CreateFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
					{
						xmlDoc.Load(inputStream);
					}
					// XPath names are case-sensitive, so only the Addon.Component spelling matches
					// here.
					XmlNodeList entryPathNodes = xmlDoc.SelectNodes(@"/SimBase.Document[@Type=""AddOnXml""]/Addon.Component[Category=""EditVoicepackModifications""]/Path");
					bool hasPathNode = false;
					foreach (XmlElement pathElement in entryPathNodes)
					{
						hasPathNode = true;
						string path = pathElement.InnerText.Trim();
						currentFileNameStack.Push(path);
						log.AppendLine("EditVoicepack modifications folder specified: " + path);
						if (!IOPath.IsPathRooted(path))
						{
							// A relative path is resolved against the add-on.xml folder. For
							// example, Mods beside C:\AddOns\X\add-on.xml becomes
							// C:\AddOns\X\Mods.
							path = IOPath.Combine(IOPath.GetDirectoryName(filePath), path);
							log.AppendLine("Local path changed to absolute path: " + path);
							currentFileNameStack.Pop();
							currentFileNameStack.Push(path);
						}
						if (SystemAccess.DirectoryExists(path))
						{
							Telemetry.CollectFolderInCaseOfError(path, "*.EvpPck", false);
							folders.Add(path);
						}
						else
						{
							log.AppendLine("The specified folder does not exist:" + path);
						}
						currentFileNameStack.Pop();
					}
					if (!hasPathNode)
					{
						log.AppendLine("No EditVoicepack modifications specified in " + filePath);
					}
				}
				catch (Exception ex)
				{
					// Any failure while loading or reading one file is logged with the full
					// exception, and the scan continues with the next file.
					log.AppendLine("Invalid XML file detected " + filePath + ": " + ex.Message);
					log.AppendLine(ex.ToString());
				}
				currentFileNameStack.Pop();
			}

			return folders;
		}

		/// <summary>
		/// Reads scenery.cfg lines with the system default encoding and takes each local= value,
		/// skipping those beginning with the lowercase prefix scenery\. Relative values are
		/// resolved against the root. For each existing area it yields the area folder, then its
		/// Scenery and Texture subfolders, whether or not those exist.
		/// </summary>
		private IEnumerable<string> ThirdPartySceneryModificationFolders(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			log.AppendLine("Scanning sceneries");
			string sceneryCfgPath = this.flightSimulatorDefinition.GetSceneryCfgPath(this.fsRootDirectory.FullName);
			currentFileNameStack.Push(sceneryCfgPath);
			Telemetry.CollectFileInCaseOfError(sceneryCfgPath);
			log.AppendLine("Config path: " + sceneryCfgPath);
			if (SystemAccess.FileExists(sceneryCfgPath))
			{
				log.AppendLine("Config file found");
				// Not anchored at the start of the line. For example, Local="D:\Scenery\X" yields
				// D:\Scenery\X once quotes and spaces are trimmed.
				System.Text.RegularExpressions.Regex localLineRegex =
					new System.Text.RegularExpressions.Regex(
						@"\s*local\s*=(?'path'.*)$",
						System.Text.RegularExpressions.RegexOptions.IgnoreCase
						| System.Text.RegularExpressions.RegexOptions.Compiled
						| System.Text.RegularExpressions.RegexOptions.CultureInvariant);
				foreach (string line in SystemAccess.ReadAllLines(sceneryCfgPath, System.Text.Encoding.Default))
				{
					cancellationRequester.ThrowIfCancelationRequested();
					System.Text.RegularExpressions.Match localLineMatch = localLineRegex.Match(line);
					if (!localLineMatch.Success)
					{
						continue;
					}
					log.AppendLine("Config line: " + line);
					string sceneryPath = localLineMatch.Groups["path"].Value.Trim().Trim(new char[] { '"' }).Trim();
					if (sceneryPath.StartsWith("scenery\\"))
					{
						continue;
					}
					currentFileNameStack.Push(sceneryPath);
					if (!IOPath.IsPathRooted(sceneryPath))
					{
						log.AppendLine("Path was not rooted, prefixing with " + this.FlightSimulatorFolder);
						currentFileNameStack.Pop();
						sceneryPath = IOPath.Combine(this.FlightSimulatorFolder, sceneryPath);
						currentFileNameStack.Push(sceneryPath);
					}
					if (SystemAccess.DirectoryExists(sceneryPath))
					{
						log.AppendLine("Scenery path found: " + sceneryPath);
						yield return sceneryPath;

						string subFolder = IOPath.Combine(sceneryPath, "Scenery");
						// Replaces the stack top before each yield so it names the folder the
						// caller is currently handling.
						currentFileNameStack.Pop();
						currentFileNameStack.Push(subFolder);
						yield return subFolder;

						subFolder = IOPath.Combine(sceneryPath, "Texture");
						currentFileNameStack.Pop();
						currentFileNameStack.Push(subFolder);
						yield return subFolder;
					}
					else
					{
						log.AppendLine("Path was not found: " + sceneryPath);
					}
					currentFileNameStack.Pop();
				}
			}
			currentFileNameStack.Pop();
		}

		/// <summary>
		/// For each existing SimObjects parent folder, yields every immediate subfolder, followed
		/// by the texture folders named in that subfolder's config.
		/// </summary>
		private IEnumerable<string> ThirdPartyAircraftModificationFolders(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			log.AppendLine("Scanning SimObjects");
			foreach (string simObjectParentFolder in this.SimObjectParentFolders(log, currentFileNameStack, cancellationRequester))
			{
				if (!SystemAccess.DirectoryExists(simObjectParentFolder))
				{
					log.AppendLine("SimObjectParentFolder does not exist: " + simObjectParentFolder);
					continue;
				}
				currentFileNameStack.Push(simObjectParentFolder);
				cancellationRequester.ThrowIfCancelationRequested();

				log.AppendLine("Scanning SimObject sub folders of: " + simObjectParentFolder);

				foreach (string simObjectFolder in SystemAccess.GetDirectories(simObjectParentFolder, "*.*", SearchOption.TopDirectoryOnly))
				{
					currentFileNameStack.Push(simObjectFolder);
					cancellationRequester.ThrowIfCancelationRequested();

					log.AppendLine("SimObject sub folder: " + simObjectFolder);

					yield return simObjectFolder;

					foreach (string textureFolder in SimObjectTextureFolders(simObjectFolder, log, currentFileNameStack, cancellationRequester))
					{
						currentFileNameStack.Push(textureFolder);
						cancellationRequester.ThrowIfCancelationRequested();

						log.AppendLine("SimObject texture folder: " + simObjectFolder);

						yield return textureFolder;
						currentFileNameStack.Pop();
					}
					currentFileNameStack.Pop();
				}
				currentFileNameStack.Pop();
			}
		}

		/// <summary>
		/// Reads aircraft.cfg, or sim.cfg when aircraft.cfg is absent. Each texture line yields an
		/// existing Texture folder: texture=blue gives &lt;object&gt;\Texture.blue, and an empty
		/// value gives &lt;object&gt;\Texture. The same folder is yielded again if several lines
		/// name it.
		/// </summary>
		private IEnumerable<string> SimObjectTextureFolders(
			string objectFolder,
			StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			string configPath = IOPath.Combine(objectFolder, "aircraft.cfg");
			currentFileNameStack.Push(configPath);
			Telemetry.CollectFileInCaseOfError(configPath);
			log.AppendLine("Looking for config file: " + configPath);
			if (!SystemAccess.FileExists(configPath))
			{
				configPath = IOPath.Combine(objectFolder, "sim.cfg");
				currentFileNameStack.Pop();
				currentFileNameStack.Push(configPath);
				Telemetry.CollectFileInCaseOfError(configPath);
				log.AppendLine("Looking for config file: " + configPath);
			}
			cancellationRequester.ThrowIfCancelationRequested();
			if (SystemAccess.FileExists(configPath))
			{
				log.AppendLine("Config file found: " + configPath);
				string[] lines = SystemAccess.ReadAllLines(configPath);
				foreach (string line in lines)
				{
					cancellationRequester.ThrowIfCancelationRequested();
					System.Text.RegularExpressions.Match textureLineMatch = FlightSimInfo.textureLineRegex.Match(line);
					if (textureLineMatch.Success)
					{
						log.AppendLine("Found texture line: " + line);
						string folderValue = textureLineMatch.Groups["folder"].Value.Trim();
						log.AppendLine("Texture id: " + folderValue);
						string textureFolder = IOPath.Combine(objectFolder, "Texture");
						if (folderValue.Length > 0)
						{
							textureFolder += "." + folderValue;
						}
						currentFileNameStack.Push(textureFolder);
						log.AppendLine("Texture path: " + textureFolder);
						if (SystemAccess.DirectoryExists(textureFolder))
						{
							yield return textureFolder;
						}
						else
						{
							log.AppendLine("Path not found: " + textureFolder);
						}
						currentFileNameStack.Pop();
					}
				}
			}
			else
			{
				log.AppendLine("Config file not found: " + configPath);
			}
			currentFileNameStack.Pop();
		}

		public IEnumerable<string> SimObjectParentFoldersIncludingAddOnXmlBased(
			StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			// A null result from GetAddOnXmlFilePaths is treated as empty. Existing add-on.xml
			// SimObjects paths are yielded first, then every folder from SimObjectParentFolders
			// without an existence check.
			foreach (string addOnXmlPath in this.flightSimulatorDefinition.GetAddOnXmlFilePaths(log, currentFileNameStack) ?? new string[0])
			{
				currentFileNameStack.Push(addOnXmlPath);
				Telemetry.CollectFileInCaseOfError(addOnXmlPath);
				cancellationRequester.ThrowIfCancelationRequested();
				log.AppendLine("Loading: " + addOnXmlPath);
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				try
				{
					using (FileStream inputStream = SystemAccess.CreateFileStream(addOnXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
					{
						xmlDoc.Load(inputStream);
					}
				}
				catch (XmlException ex)
				{
					// Only XmlException is caught here: it is tracked, the file's stack entry is
					// popped, and the file is skipped. Other failures propagate to the caller.
					Telemetry.TrackException(ex);
					currentFileNameStack.Pop();
					continue;
				}
				// Tries the AddOn.Component spelling first and falls back to Addon.Component only
				// when nothing matches, because XPath names are case-sensitive.
				XmlNodeList pathNodes = xmlDoc.SelectNodes("/SimBase.Document[@Type='AddOnXml']/AddOn.Component[Category='SimObjects']/Path");
				if (pathNodes.Count == 0)
				{
					pathNodes = xmlDoc.SelectNodes("/SimBase.Document[@Type='AddOnXml']/Addon.Component[Category='SimObjects']/Path");
				}
				bool hasPathNode = false;
				foreach (XmlElement pathElement in pathNodes)
				{
					hasPathNode = true;
					string path = pathElement.InnerText.Trim();
					currentFileNameStack.Push(path);
					log.AppendLine("SimObjects path specified: " + path);
					if (!IOPath.IsPathRooted(path))
					{
						path = IOPath.Combine(IOPath.GetDirectoryName(addOnXmlPath), path);
						currentFileNameStack.Pop();
						currentFileNameStack.Push(path);
						log.AppendLine("Local path changed to absolute path: " + path);
					}
					if (SystemAccess.DirectoryExists(path))
					{
						yield return path;
					}
					else
					{
						log.AppendLine("Directory not found: " + path);
					}
					currentFileNameStack.Pop();
				}
				if (!hasPathNode)
				{
					log.AppendLine("No SimObjects in " + addOnXmlPath);
				}
				currentFileNameStack.Pop();
			}

			foreach (string simObjectParentFolder in this.SimObjectParentFolders(log, currentFileNameStack, cancellationRequester))
			{
				currentFileNameStack.Push(simObjectParentFolder);
				cancellationRequester.ThrowIfCancelationRequested();
				yield return simObjectParentFolder;
				currentFileNameStack.Pop();
			}
		}

		/// <summary>
		/// Collects folders eagerly from the main config files, then from the SimObjects config
		/// files. Duplicates are removed case-insensitively through uppercase copies, and the
		/// first-seen spelling is kept.
		/// </summary>
		private IEnumerable<string> SimObjectParentFolders(StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			log.AppendLine("Locating simobject configuration files");
			List<string> result = new List<string>();
			List<string> ucResult = new List<string>();
			foreach (string cfgPath in this.flightSimulatorDefinition.GetMainConfigPaths())
			{
				cancellationRequester.ThrowIfCancelationRequested();
				log.AppendLine("Readling config: " + cfgPath);
				currentFileNameStack.Push(cfgPath);
				foreach (string folder in this.SimObjectParentFoldersFromMainConfig(cfgPath, log, currentFileNameStack, cancellationRequester))
				{
					string ucFolder = folder.ToUpper();
					if (!ucResult.Contains(ucFolder))
					{
						ucResult.Add(ucFolder);
						result.Add(folder);
					}
				}
				currentFileNameStack.Pop();
			}
			foreach (string cfgPath in this.flightSimulatorDefinition.GetSimObjectCfgPaths())
			{
				cancellationRequester.ThrowIfCancelationRequested();
				log.AppendLine("Reading config: " + cfgPath);
				currentFileNameStack.Push(cfgPath);
				foreach (string folder in this.SimObjectParentFoldersFromSimObjectsConfig(cfgPath, log, currentFileNameStack, cancellationRequester))
				{
					string ucFolder = folder.ToUpper();
					if (!ucResult.Contains(ucFolder))
					{
						ucResult.Add(ucFolder);
						result.Add(folder);
					}
				}
				currentFileNameStack.Pop();
			}

			return result;
		}

		/// <summary>
		/// An iterator, so nothing runs until it is enumerated. It parses [Entry.N] sections,
		/// lowercasing each line, so the paths it yields are lowercase. Relative paths are joined
		/// to the root and lowercased again; existence is not checked.
		/// </summary>
		private IEnumerable<string> SimObjectParentFoldersFromSimObjectsConfig(
			string cfgPath,
			StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			currentFileNameStack.Push(cfgPath);
			Telemetry.CollectFileInCaseOfError(cfgPath);
			log.AppendLine("Configuration file: " + cfgPath);
			List<string> result = new List<string>();
			if (SystemAccess.FileExists(cfgPath))
			{
				log.AppendLine("File loaded: " + cfgPath);

				string path = null;
				bool active = true;
				bool entrySection = false;
				foreach (string tmpLine in SystemAccess.ReadAllLines(cfgPath, System.Text.Encoding.Default))
				{
					cancellationRequester.ThrowIfCancelationRequested();
					string lctmpLine = tmpLine.ToLower().Trim();
					// A new entry section stores the previous entry's path and resets active to
					// true.
					if (lctmpLine.StartsWith("[entry."))
					{
						if (!string.IsNullOrEmpty(path))
						{
							result.Add(path);
							path = null;
						}
						log.AppendLine(tmpLine + " section found");
						active = true;
						entrySection = true;
					}
					else if (lctmpLine.StartsWith("["))
					{
						log.AppendLine(tmpLine + " section found, skipping");
						// Leaving for another section stops property parsing. A pending path is
						// stored at the next entry section or at the end of the file.
						entrySection = false;
					}
					else if (entrySection)
					{
						string fixedLctmpLine = lctmpLine.TrimEnd(new char[] { ' ' });
						// Requires a key and a value. For example, "path=" trims to "path", which
						// contains no '=' and is skipped, while "path=x" is parsed.
						if (fixedLctmpLine.TrimEnd(new char[] { '=' }).Contains("="))
						{
							log.AppendLine("simobjectpath line: " + tmpLine);
							string[] items = lctmpLine.Split(new char[] { '=' }, 2);
							string forcedLowerCasePath = items[1].Trim().Trim(new char[] { '"' }).Trim();
							string property = items[0].Trim();
							log.AppendLine("Parsed line: " + property + "->" + forcedLowerCasePath);

							// An active value other than true drops any path already read and
							// ignores later path lines in that entry. The sequence path=a then
							// active=false yields nothing.
							if (property == "active" && forcedLowerCasePath != "true")
							{
								log.AppendLine("Section is not active");
								active = false;
								path = null;
							}
							else if (property == "path" && active)
							{
								log.AppendLine("Found path: " + forcedLowerCasePath);
								path = forcedLowerCasePath;
							}
						}
					}
				}
				if (!string.IsNullOrEmpty(path))
				{
					result.Add(path);
				}
				// All entries are gathered before the first path is yielded.
				foreach (string p in result)
				{
					string path2 = p;
					log.AppendLine("Processing: " + path2);
					currentFileNameStack.Push(path2);
					if (!IOPath.IsPathRooted(path2))
					{
						log.AppendLine("Path was not rooted, combining with: " + this.FlightSimulatorFolder);
						path2 = IOPath.Combine(this.FlightSimulatorFolder, path2).ToLower();
						currentFileNameStack.Pop();
						currentFileNameStack.Push(path2);
					}
					yield return path2;
					currentFileNameStack.Pop();
				}
			}
			currentFileNameStack.Pop();
		}

		/// <summary>
		/// Runs eagerly: it returns a list and contains no yield. It collects existing
		/// simobjectpaths.N= values from the [main] section, then every immediate subfolder of
		/// &lt;root&gt;\SimObjects. All entries are lowercase and deduplicated.
		/// </summary>
		private IEnumerable<string> SimObjectParentFoldersFromMainConfig(
			string cfgPath,
			StringBuilder log,
			Stack<string> currentFileNameStack,
			CancelationRequester cancellationRequester)
		{
			currentFileNameStack.Push(cfgPath);
			Telemetry.CollectFileInCaseOfError(cfgPath);
			log.AppendLine("Configuration file: " + cfgPath);
			List<string> result = new List<string>();
			if (SystemAccess.FileExists(cfgPath))
			{
				log.AppendLine("fsx.cfg/Prepar3d.cfg/FSW.cfg file exists");
				bool inMainSection = false;
				foreach (string tmpLine in SystemAccess.ReadAllLines(cfgPath, System.Text.Encoding.Default))
				{
					cancellationRequester.ThrowIfCancelationRequested();

					string lctmpLine = tmpLine.ToLower().Trim();
					// Only a line that is exactly [main] after trimming and lowercasing opens the
					// section; any other bracketed line closes it.
					if (lctmpLine == "[main]")
					{
						log.AppendLine("[main] section found");
						inMainSection = true;
					}
					else if (lctmpLine.StartsWith("["))
					{
						log.AppendLine("Leaving [main] section: " + tmpLine);
						inMainSection = false;
					}
					if (inMainSection && lctmpLine.StartsWith("simobjectpaths.") && lctmpLine.Contains("="))
					{
						log.AppendLine("simobjectpath line: " + tmpLine);
						// Splits at the first '=' only, so '=' inside the value survives. For
						// example, SimObjectPaths.0="SimObjects\Airplanes" gives
						// <root>\simobjects\airplanes.
						string path = lctmpLine.Split(new char[] { '=' }, 2)[1].Trim().Trim(new char[] { '"' }).Trim();
						currentFileNameStack.Push(path);
						log.AppendLine("Path: " + path);
						if (!IOPath.IsPathRooted(path))
						{
							log.AppendLine("Path was not rooted, combining with: " + this.FlightSimulatorFolder);
							path = IOPath.Combine(this.FlightSimulatorFolder, path).ToLower();
							currentFileNameStack.Pop();
							currentFileNameStack.Push(path);
						}
						// Deduplication works because the line was lowercased and joined paths are
						// lowercased too.
						if (result.Contains(path))
						{
							log.AppendLine("path already included: " + path);
							currentFileNameStack.Pop();
						}
						else if (!SystemAccess.DirectoryExists(path))
						{
							log.AppendLine("Path does not exist: " + path);
							currentFileNameStack.Pop();
						}
						else
						{
							log.AppendLine("Adding path: " + path);
							result.Add(path);
							currentFileNameStack.Pop();
						}
					}
				}
			}

			string defaultPath = IOPath.Combine(this.FlightSimulatorFolder, "SimObjects");
			currentFileNameStack.Push(defaultPath);
			log.AppendLine("Looking in default SimObjects folder: " + defaultPath);
			if (SystemAccess.DirectoryExists(defaultPath))
			{
				foreach (string dir in SystemAccess.GetDirectories(defaultPath, "*.*", SearchOption.TopDirectoryOnly))
				{
					currentFileNameStack.Push(dir);
					cancellationRequester.ThrowIfCancelationRequested();
					// Lowercased so the Contains check matches the lowercase config entries.
					string fixDir = dir.ToLower();
					if (!result.Contains(fixDir))
					{
						log.AppendLine("Adding folder: " + fixDir);
						result.Add(fixDir);
					}
					else
					{
						log.AppendLine("Folder already included: " + fixDir);
					}
					currentFileNameStack.Pop();
				}
			}
			else
			{
				log.AppendLine("Default SimObjects folder does not exist: " + defaultPath);
			}
			currentFileNameStack.Pop();
			// The second pop removes the cfgPath pushed at the start of this method.
			currentFileNameStack.Pop();

			return result;
		}

		#region helper methods

		/// <summary>
		/// Determines which original GVP file of the flight simulator installation
		/// is to be used, and adjusts the file names.
		/// </summary>
		internal void Updated(bool allowFileCleanup)
		{
			// update filenames
			DirectoryInfo sndAtcDir = new DirectoryInfo(this.SoundAtcDirectory);

			// Chooses the original GVP in this order: the .evpOrg beside the default GVP, then
			// USEnglishBig.evp, then USEnglishBig.gvp.BAK, then the default GVP itself.
			if (!SystemAccess.DirectoryExists(sndAtcDir.FullName))
			{
				throw new DirectoryNotFoundException("The directory does not exist: " + sndAtcDir.FullName);
			}

			// For example, a default file named X.gvp gives X.evpOrg in the same folder.
			string eduOriginalFile = IOPath.ChangeExtension(this.VanillaFlightSimInstallGvpFullPath, ".evpOrg");
			// Both flags are reset so that a repeated call reflects the files present now.
			this.loadedFromOrbxFsx = false;
			this.loadedFromOrbxP3Dv4 = false;
			if (SystemAccess.FileExists(eduOriginalFile))
			{
				this.CurrentOriginalGvpFullPath = eduOriginalFile;
			}
			else
			{
				string orbxEvpFilePath = IOPath.Combine(this.SoundAtcDirectory, "USEnglishBig.evp");
				string orbxBakFilePath = IOPath.Combine(this.SoundAtcDirectory, "USEnglishBig.gvp.BAK");
				if (SystemAccess.FileExists(orbxEvpFilePath))
				{
					loadedFromOrbxFsx = true;
					this.CurrentOriginalGvpFullPath = orbxEvpFilePath;
				}
				else if (SystemAccess.FileExists(orbxBakFilePath))
				{
					loadedFromOrbxP3Dv4 = true;
					this.CurrentOriginalGvpFullPath = orbxBakFilePath;
				}
				else
				{
					this.CurrentOriginalGvpFullPath = IOPath.Combine(this.SoundAtcDirectory, this.flightSimulatorDefinition.DefaultVoicepackFileName);
				}
			}
		}

		public static void InitializeForUpdate(string flightSimulatorPath)
		{
			// Takes effect at the next rebuild in GetFlightSimulatorInstances; a non-empty path
			// switches that rebuild to update mode.
			FlightSimInfo.flightSimulatorPathForUpdate = flightSimulatorPath;
		}

		/// <summary>
		/// Set the fallback Flight Simulator installation.
		/// </summary>
		public static void SetFallbackFlightSimulatorInstallation(string flightSimulatorFolder)
		{
			// Normalized so it matches the normalized detected paths in the Contains check.
			FlightSimInfo.fallbackFlightSimulatorInstallation = SystemAccess.NormalizePathName(flightSimulatorFolder);
		}

		public bool IsRunning
		{
			get
			{
				// True when at least one process carries the definition's process name.
				return System.Diagnostics.Process.GetProcessesByName(this.FlightSimulatorDefinition.ProcessName).Length > 0;
			}
		}

		public override string ToString()
		{
			return this.FlightSimulatorFolder;
		}

		/// <summary>
		/// Returns false when every write check passes. On UnauthorizedAccessException, it returns
		/// true only under UAC without a fully elevated token; otherwise it rethrows. Other
		/// exceptions propagate.
		/// </summary>
		public bool IsProcessElevationRequired(bool updateAirlinesCfg)
		{
			try
			{
				Telemetry.TrackTraceInformation("Checking if UAC elevation is required for " + this.FlightSimulatorFolder);
				AssertRequiredPermissions(this.FlightSimulatorFolder, updateAirlinesCfg);
				Telemetry.TrackTraceInformation("UAC elevation is not required for " + this.FlightSimulatorFolder);
				return false;
			}
			catch (System.UnauthorizedAccessException)
			{
				if (VistaTools.IsReallyVista() && VistaTools.GetElevationType() != TokenElevationType.TokenElevationTypeFull)
				{
					Telemetry.TrackTraceInformation("UAC elevation is required for " + this.FlightSimulatorFolder);
					return true;
				}
				throw;
			}
		}

		private static void AssertRequiredPermissions(string flightSimulatorPath, bool updateAirlinesCfg)
		{
			// A fresh instance is built from the path, so a missing root or sound ATC folder
			// throws here.
			FlightSimInfo flightSimInfo = new FlightSimInfo(flightSimulatorPath);
			string gvpDir = flightSimInfo.SoundAtcDirectory;

			// Mixes files and folders; the loop below checks each entry according to what exists
			// at that path.
			List<string> permissionRequiredPaths = new List<string>(SystemAccess.GetFiles(gvpDir, "*.gvp", SearchOption.TopDirectoryOnly));
			permissionRequiredPaths.AddRange(SystemAccess.GetFiles(gvpDir, "*.evptmp", SearchOption.TopDirectoryOnly));
			permissionRequiredPaths.AddRange(SystemAccess.GetFiles(gvpDir, "*.evpOrg", SearchOption.TopDirectoryOnly));
			permissionRequiredPaths.Add(IOPath.Combine(gvpDir, "USEnglishBigFTX.gvp.OFF"));
			permissionRequiredPaths.Add(IOPath.Combine(gvpDir, "USEnglishBig.evp"));
			string fileName = UpdateVoicepackSettings.GetFileName(UpdateVoicepackSettingsSaveType.CurrentlyApplied);
			permissionRequiredPaths.Add(fileName);
			string toBeFileName = UpdateVoicepackSettings.GetFileName(UpdateVoicepackSettingsSaveType.ToBeApplied);
			permissionRequiredPaths.Add(toBeFileName);
			permissionRequiredPaths.Add(IOPath.GetDirectoryName(toBeFileName));
			permissionRequiredPaths.Add(IOPath.GetDirectoryName(fileName));
			permissionRequiredPaths.Add(gvpDir);
			if (updateAirlinesCfg)
			{
				permissionRequiredPaths.Add(flightSimInfo.AirlinesCfgFile);
			}
			foreach (string path in permissionRequiredPaths)
			{
				// Existing files are opened exclusively for read and write. Existing folders get a
				// GUID-named file created with DeleteOnClose. Missing paths are ignored, except
				// the airlines config, which is created and deleted when its folder exists.
				if (SystemAccess.FileExists(path))
				{
					AssertWritePermissionToFile(path);
				}
				else if (SystemAccess.DirectoryExists(path))
				{
					//Simple check: create and delete immediately a file.
					DirectoryInfo dirInfo = new DirectoryInfo(path);
					Telemetry.TrackTraceInformation("Checking write access to " + dirInfo.FullName);
					SystemAccess.CreateFileStream(
						IOPath.Combine(dirInfo.FullName, Guid.NewGuid().ToString()),
						FileMode.Create,
						FileAccess.Write,
						FileShare.None,
						4096,
						FileOptions.DeleteOnClose).Dispose();
				}
				else
				{
					// A string comparison; each AirlinesCfgFile read also registers the file for
					// telemetry again.
					if (path == flightSimInfo.AirlinesCfgFile)
					{
						//Configuration file does not exist. Create it and then delete it again.
						if (SystemAccess.DirectoryExists(IOPath.GetDirectoryName(path)))
						{
							Telemetry.TrackTraceInformation("Checking write access to " + path);
							SystemAccess.CreateFileStream(path,
								FileMode.Create,
								FileAccess.Write,
								FileShare.None,
								4096,
								FileOptions.DeleteOnClose).Dispose();
						}
						else
						{
							//If the profiles folder does not exist, the AirlinesCfg will fail to be created.
							Telemetry.TrackTraceInformation("Skipping write access check due to missing folder: " + path);
						}
					}
				}
			}

			//Finally check write acces to flightSimInfo.SoundAtcDirectory
			string testFile2 = IOPath.Combine(gvpDir, "EditVoicepackUpdaterAccessCheck.tmp");
			// A leftover test file is deleted first. One byte is then written so that an actual
			// write is attempted, and the file is deleted on close.
			if (SystemAccess.FileExists(testFile2))
			{
				SystemAccess.DeleteFile(testFile2);
			}
			using (Stream outputStream = SystemAccess.CreateFileStream(testFile2, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
			{
				outputStream.WriteByte(42);
			}
		}

		/// <summary>
		/// Opening with ReadWrite and FileShare.None throws when write access is denied or the file
		/// is in use. The last-write time read beforehand is written back after the handle closes.
		/// </summary>
		private static void AssertWritePermissionToFile(string filePath)
		{
			Telemetry.TrackTraceInformation("Checking write access to " + filePath);
			//Record time to restore it after the check.
			DateTime lastWriteTimeUtc = SystemAccess.GetLastWriteTimeUtc(filePath);
			using (Stream stream = SystemAccess.CreateFileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.None))
			{
			}
			SystemAccess.SetLastWriteTimeUtc(filePath, lastWriteTimeUtc);
		}

		/// <summary>
		/// Scans the .gvp files in the sound ATC folder. For X_FSX, any EvpAccelerated*.gvp ends
		/// the scan as Legacy. Otherwise, EVP_L_, EVP_E_ or EVP_A_ followed by the identifier and
		/// "_" set Licensed, Evaluation or ApiOnly, and a later matching file overwrites an earlier
		/// result. With no match, the method returns the enum's zero value.
		/// </summary>
		public AppliedEditVoicepack GetAppliedEditVoicepack(GvpContentIdentifier gvpContentIdentifier)
		{
			AppliedEditVoicepack? result = null;

			foreach (string filePath in SystemAccess.GetFiles(this.SoundAtcDirectory, "*.*", SearchOption.TopDirectoryOnly))
			{
				string fileName = IOPath.GetFileName(filePath).ToUpperInvariant();
				// The name is already uppercased, so the extension is compared as GVP.
				if (IOPath.GetExtension(fileName).TrimStart(new char[] { '.' }) == "GVP")
				{
					if (gvpContentIdentifier == GvpContentIdentifier.X_FSX
						&& fileName.StartsWith("EVPACCELERATED", StringComparison.InvariantCulture))
					{
						//This is treated as a special case for legacy compatibility.
						result = AppliedEditVoicepack.Legacy;
						break;
					}
					string expectedPrefix = gvpContentIdentifier.ToString().ToUpperInvariant() + "_";
					// For X_FSX, a file named EVP_L_X_FSX_... gives Licensed.
					if (fileName.StartsWith("EVP_L_" + expectedPrefix, StringComparison.InvariantCulture))
					{
						result = AppliedEditVoicepack.Licensed;
					}
					else if (fileName.StartsWith("EVP_E_" + expectedPrefix, StringComparison.InvariantCulture))
					{
						result = AppliedEditVoicepack.Evaluation;
					}
					else if (fileName.StartsWith("EVP_A_" + expectedPrefix, StringComparison.InvariantCulture))
					{
						result = AppliedEditVoicepack.ApiOnly;
					}
				}
			}

			if (gvpContentIdentifier == GvpContentIdentifier.X_FSX
				&& !result.HasValue
				&& SystemAccess.FileExists(this.VanillaFlightSimInstallGvpFullPath))
			{
				// Applies only to X_FSX when no named file matched: a modified default GVP counts
				// as Legacy.
				if (GvpHandler.IsModifiedGvpFile(this.VanillaFlightSimInstallGvpFullPath, false))
				{
					//then default GVP without any backup EVPgvpOrg.
					result = AppliedEditVoicepack.Legacy;
				}
			}
			return result.GetValueOrDefault();
		}
		#endregion
	}

}
