/*
 * Keeps live, de-duplicated lists of the model, type and airline identifiers that monitored
 * aircraft configuration files and their entries refer to, grouped by content identifier. Starting
 * from the flight sim monitor's parent folders, it subscribes to each level's list-changed events
 * and walks down through folders, configuration files and entries, hooking every item it finds and
 * adding its identifiers. Each identifier string plus content identifier maps to one shared
 * RequiredGvpIdentifier that records its owners; it enters its list with the first owner and
 * leaves with the last. Property-changing events remove an item's old identifier and
 * property-changed events add the new one, so the lists follow edits as well as additions and
 * removals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using System.IO;
using Jaltavia.EditVoicepack.DataModel.Collections;
using System.ComponentModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel
{
    namespace MonitoredFlightSimInstances
    {
		public class RequiredGvpIdentifierMonitor : IEnumerable<RequiredGvpIdentifier>
		{
			/// <summary>
			/// Keyed by identifier string plus content identifier for all three categories; each
			/// value holds its owners, and a key stays only while at least one owner remains.
			/// </summary>
			private readonly Dictionary<StringAndGvpContentIdentifierKey, RequiredGvpIdentifier> requiredGvpIdentifierLookup =
				new Dictionary<StringAndGvpContentIdentifierKey, RequiredGvpIdentifier>();

			/// <summary>
			/// Paths of parent folders already hooked, so a folder reported twice is subscribed
			/// only once and Unhook skips folders that were never hooked. Only the key matters; the
			/// value is always true.
			/// </summary>
			private Dictionary<String, Boolean> hookedSimObjectParentFolders = new Dictionary<String, Boolean>();

			/// <summary>
			/// Lists keyed by content identifier text and category; each is created on first
			/// request and kept even after it empties.
			/// </summary>
			private Dictionary<String, EventedList<RequiredGvpIdentifier>> lists = new Dictionary<String, EventedList<RequiredGvpIdentifier>>();
			
			/// <summary>
			/// Subscribes to folder additions and removals first, then hooks every folder already
			/// present; the path check in Hook stops a folder from being hooked twice.
			/// </summary>
			internal RequiredGvpIdentifierMonitor()
			{
				FlightSimMonitor.Instance.SimObjectParentFolders.ListChanged += this.SimObjectParentFoldersListChangedHandler;

				foreach(MonitoredSimObjectParentFolder simObjectParentFolder in FlightSimMonitor.Instance.SimObjectParentFolders)
				{
					Hook(simObjectParentFolder);
				}
			}

			#region Public Methods

			/// <summary>
			/// Every call for the same content identifier returns the same list instance, so a
			/// caller can keep it and watch its events; the list stays empty until some file refers
			/// to a type.
			/// </summary>
			public EventedList<RequiredGvpIdentifier> GetAtcTypes(GvpContentIdentifier contentIdentifier)
			{
				return this.GetList(contentIdentifier, "type");
			}

			public EventedList<RequiredGvpIdentifier> GetAtcModels(GvpContentIdentifier contentIdentifier)
			{
				return this.GetList(contentIdentifier, "model");
			}

			public EventedList<RequiredGvpIdentifier> GetAirlines(GvpContentIdentifier contentIdentifier)
			{
				return this.GetList(contentIdentifier, "airline");
			}

			private EventedList<RequiredGvpIdentifier> GetList(GvpContentIdentifier contentIdentifier, String listType)
			{
				// Example: a content identifier whose ToString returns X gives the keys X|type,
				// X|model and X|airline, one list each.
				String listKey = contentIdentifier.ToString() + "|" + listType;

				EventedList<RequiredGvpIdentifier> list;
				if (!this.lists.TryGetValue(listKey, out list))
				{
					list = new EventedList<RequiredGvpIdentifier>();
					this.lists.Add(listKey, list);
				}
				return list;
			}

			#endregion

			#region Hook SimObjectParentFolders

			/// <summary>
			/// Only Add and Remove are handled; any other list action throws NotSupportedException.
			/// </summary>
			private void SimObjectParentFoldersListChangedHandler(
					Object sender,
					ListChangedEventArgs<MonitoredSimObjectParentFolder> listChangedEventArgs)
			{
				switch (listChangedEventArgs.Action)
				{
					case ListAction.Add:
						this.Hook(listChangedEventArgs.Item);
						break;
					case ListAction.Remove:
						this.Unhook(listChangedEventArgs.Item);
						break;
					default:
						throw new NotSupportedException("Unknown list action: " + listChangedEventArgs.Action.ToString());
				}
			}

			/// <summary>
			/// Hooks each aircraft configuration file in the folder and subscribes to later file
			/// additions and removals; the folder path is recorded last.
			/// </summary>
			private void Hook(MonitoredSimObjectParentFolder parentFolder)
			{
				if (this.hookedSimObjectParentFolders.ContainsKey(parentFolder.Path))
				{
					return;
				}

				parentFolder.AircraftCfgFiles.ListChanged += this.AircraftCfgFilesListChangedHandler;
				foreach (MonitoredAircraftCfgFile aircraftCfgFile in parentFolder.AircraftCfgFiles)
				{
					Hook(aircraftCfgFile);
				}
				this.hookedSimObjectParentFolders[parentFolder.Path] = true;
			}

			/// <summary>
			/// Mirrors Hook: it unsubscribes and unhooks every file, which drops that file's
			/// identifiers and those of its entries from the lists.
			/// </summary>
			private void Unhook(MonitoredSimObjectParentFolder parentFolder)
			{
				if (!this.hookedSimObjectParentFolders.ContainsKey(parentFolder.Path))
				{
					return;
				}

				parentFolder.AircraftCfgFiles.ListChanged -= this.AircraftCfgFilesListChangedHandler;
				foreach (MonitoredAircraftCfgFile aircraftCfgFile in parentFolder.AircraftCfgFiles)
				{
					Unhook(aircraftCfgFile);
				}
				this.hookedSimObjectParentFolders.Remove(parentFolder.Path);
			}

			#endregion

			private void AircraftCfgFilesListChangedHandler(
					Object sender,
					ListChangedEventArgs<MonitoredAircraftCfgFile> listChangedEventArgs)
			{
				switch (listChangedEventArgs.Action)
				{
					case ListAction.Add:
						this.Hook(listChangedEventArgs.Item);
						break;
					case ListAction.Remove:
						this.Unhook(listChangedEventArgs.Item);
						break;
					default:
						throw new NotSupportedException("Unknown list action: " + listChangedEventArgs.Action.ToString());
				}
			}

			#region Hook AircraftCfgs

			#region AtcModel and AtcCode

			/// <summary>
			/// Entries are hooked first, so their airline identifiers are counted, and then the
			/// file's own model and type identifiers are added.
			/// </summary>
			private void Hook(MonitoredAircraftCfgFile aircraftCfg)
			{
				aircraftCfg.Entries.ListChanged += this.AircraftCfgEntryListChangedHandler;
				foreach (AircraftCfgEntry aircraftCfgEntry in aircraftCfg.Entries)
				{
					Hook(aircraftCfgEntry);
				}

				aircraftCfg.PropertyChanged += this.AircraftCfgPropertyChangedHandler;
				aircraftCfg.PropertyChanging += this.AircraftCfgPropertyChangingHandler;

				this.AddAtcModel(aircraftCfg); 
				this.AddAtcType(aircraftCfg);
			}

			/// <summary>
			/// Removes the file as owner of its model and type identifiers and unhooks each entry;
			/// it pairs with an earlier Hook so owner counts stay balanced.
			/// </summary>
			private void Unhook(MonitoredAircraftCfgFile aircraftCfg)
			{
				aircraftCfg.Entries.ListChanged -= this.AircraftCfgEntryListChangedHandler;
				foreach (AircraftCfgEntry aircraftCfgEntry in aircraftCfg.Entries)
				{
					Unhook(aircraftCfgEntry);
				}

				aircraftCfg.PropertyChanged -= this.AircraftCfgPropertyChangedHandler;
				aircraftCfg.PropertyChanging -= this.AircraftCfgPropertyChangingHandler;

				this.RemoveAtcModel(aircraftCfg); 
				this.RemoveAtcType(aircraftCfg);
			}

			/// <summary>
			/// Raised after the property holds its new value, so adding here registers the new
			/// identifier; other property names are ignored.
			/// </summary>
			private void AircraftCfgPropertyChangedHandler(Object sender, PropertyChangedEventArgs propertyChangedEventArgs)
					
			{
				switch (propertyChangedEventArgs.PropertyName)
				{
					case "AtcModelGvpIdentifier":
						this.AddAtcModel((MonitoredAircraftCfgFile)sender);
						break;
					case "AtcTypeGvpIdentifier":
						this.AddAtcType((MonitoredAircraftCfgFile)sender);
						break;
					default:
						break;
				}
			}

			/// <summary>
			/// Raised while the old value is still in place, so the removal uses the identifier the
			/// file is about to drop. Without this step the old identifier would keep a stale
			/// owner.
			/// </summary>
			private void AircraftCfgPropertyChangingHandler(Object sender, PropertyChangingEventArgs propertyChangingEventArgs)

			{
				switch (propertyChangingEventArgs.PropertyName)
				{
					case "AtcModelGvpIdentifier":
						this.RemoveAtcModel((MonitoredAircraftCfgFile)sender);
						break;
					case "AtcTypeGvpIdentifier":
						this.RemoveAtcType((MonitoredAircraftCfgFile)sender);
						break;
					default:
						break;
				}
			}

			#endregion

			#region AtcAirline

			/// <summary>
			/// Only Add and Remove are supported; other actions throw NotSupportedException.
			/// </summary>
			private void AircraftCfgEntryListChangedHandler(
					Object sender,
					ListChangedEventArgs<AircraftCfgEntry> listChangedEventArgs)
			{
				switch (listChangedEventArgs.Action)
				{
					case ListAction.Add:
						this.Hook(listChangedEventArgs.Item);
						break;
					case ListAction.Remove:
						this.Unhook(listChangedEventArgs.Item);
						break;
					default:
						throw new NotSupportedException("Unknown list action: " + listChangedEventArgs.Action.ToString());
				}

			}

			/// <summary>
			/// Subscribes to the entry's airline changes and registers its current airline
			/// identifier.
			/// </summary>
			private void Hook(AircraftCfgEntry entry)
			{
				entry.PropertyChanged += this.AircraftCfgEntryPropertyChangedHandler;
				entry.PropertyChanging += this.AircraftCfgEntryPropertyChangingHandler;
				
				this.AddAirline(entry);
			}

			private void Unhook(AircraftCfgEntry entry)
			{
				entry.PropertyChanged -= this.AircraftCfgEntryPropertyChangedHandler;
				entry.PropertyChanging -= this.AircraftCfgEntryPropertyChangingHandler;
				
				this.RemoveAirline(entry);
			}

			/// <summary>
			/// Works with the changing handler: the old airline is removed before the change and
			/// the new one is added after it.
			/// </summary>
			private void AircraftCfgEntryPropertyChangedHandler(Object sender, PropertyChangedEventArgs propertyChangedEventArgs)
			{
				switch (propertyChangedEventArgs.PropertyName)
				{
					case "AtcAirlineGvpIdentifier":
						this.AddAirline((AircraftCfgEntry)sender);
						break;
					default:
						break;
				}
			}

			private void AircraftCfgEntryPropertyChangingHandler(Object sender, PropertyChangingEventArgs propertyChangingEventArgs)
			{
				switch (propertyChangingEventArgs.PropertyName)
				{
					case "AtcAirlineGvpIdentifier":
						this.RemoveAirline((AircraftCfgEntry)sender);
						break;
					default:
						break;
				}
			}

			#endregion

			#endregion

			#region AtcModel and AtcCode

			/// <summary>
			/// Adds the file as an owner of its model identifier, in the model list for the file's
			/// content identifier.
			/// </summary>
			private void AddAtcModel(MonitoredAircraftCfgFile aircraftCfgFile)
			{
				this.AddRequiredGvpIdentifier(
						aircraftCfgFile.AtcModelGvpIdentifier, 
						aircraftCfgFile.GvpContentIdentifier, 
						this.GetAtcModels(aircraftCfgFile.GvpContentIdentifier), 
						aircraftCfgFile);
			}

			private void RemoveAtcModel(MonitoredAircraftCfgFile aircraftCfgFile)
			{
				this.RemoveRequiredGvpIdentifier(
						aircraftCfgFile.AtcModelGvpIdentifier,
						aircraftCfgFile.GvpContentIdentifier,
						this.GetAtcModels(aircraftCfgFile.GvpContentIdentifier),
						aircraftCfgFile);
			}

			private void AddAtcType(MonitoredAircraftCfgFile aircraftCfgFile)
			{
				this.AddRequiredGvpIdentifier(
						aircraftCfgFile.AtcTypeGvpIdentifier,
						aircraftCfgFile.GvpContentIdentifier,
						this.GetAtcTypes(aircraftCfgFile.GvpContentIdentifier),
						aircraftCfgFile);
			}

			private void RemoveAtcType(MonitoredAircraftCfgFile aircraftCfgFile)
			{
				this.RemoveRequiredGvpIdentifier(
						aircraftCfgFile.AtcTypeGvpIdentifier,
						aircraftCfgFile.GvpContentIdentifier,
						this.GetAtcTypes(aircraftCfgFile.GvpContentIdentifier),
						aircraftCfgFile);
			}

			#endregion

			#region AtcAirline

			/// <summary>
			/// Null or empty airline identifiers are never listed. The first entry with a given
			/// identifier and content identifier creates the shared object and adds it to the
			/// airline list; later entries only join its owner collection.
			/// </summary>
			private void AddAirline(AircraftCfgEntry aircraftCfgEntry)
			{
				if (String.IsNullOrEmpty(aircraftCfgEntry.AtcAirlineGvpIdentifier))
				{
					return;
				}

				RequiredGvpIdentifier requiredGvpIdentifier;
				StringAndGvpContentIdentifierKey key = new StringAndGvpContentIdentifierKey(
						aircraftCfgEntry.AtcAirlineGvpIdentifier, aircraftCfgEntry.GvpContentIdentifier);
				if (!this.requiredGvpIdentifierLookup.TryGetValue(key, out requiredGvpIdentifier))
				{
					requiredGvpIdentifier = new RequiredGvpIdentifierForAircraftCfgEntry(
							aircraftCfgEntry.AtcAirlineGvpIdentifier, aircraftCfgEntry.GvpContentIdentifier);
					this.requiredGvpIdentifierLookup[key] = requiredGvpIdentifier;
					this.GetAirlines(requiredGvpIdentifier.GvpContentIdentifier).Add(requiredGvpIdentifier);
				}

				((RequiredGvpIdentifierForAircraftCfgEntry)requiredGvpIdentifier).OwningAircractCfgEntries.Add(aircraftCfgEntry);
			}

			/// <summary>
			/// Example: two entries naming the same airline give two owners; removing one leaves
			/// the identifier listed, and removing the second empties the owners and drops it from
			/// both the airline list and the lookup.
			/// </summary>
			private void RemoveAirline(AircraftCfgEntry aircraftCfgEntry)
			{
				if (String.IsNullOrEmpty(aircraftCfgEntry.AtcAirlineGvpIdentifier))
				{
					return;
				}

				StringAndGvpContentIdentifierKey key = new StringAndGvpContentIdentifierKey(
						aircraftCfgEntry.AtcAirlineGvpIdentifier, aircraftCfgEntry.GvpContentIdentifier);
				RequiredGvpIdentifier requiredGvpIdentifier;
				if (!this.requiredGvpIdentifierLookup.TryGetValue(key, out requiredGvpIdentifier))
				{
					return;
				}

				RequiredGvpIdentifierForAircraftCfgEntry requiredGvpIdentifierForAircraftCfgEntry =
						(RequiredGvpIdentifierForAircraftCfgEntry)requiredGvpIdentifier;
				requiredGvpIdentifierForAircraftCfgEntry.OwningAircractCfgEntries.Remove(aircraftCfgEntry);
				if (requiredGvpIdentifierForAircraftCfgEntry.OwningAircractCfgEntries.Count == 0) {
					this.GetAirlines(requiredGvpIdentifier.GvpContentIdentifier).Remove(
							requiredGvpIdentifier);
					this.requiredGvpIdentifierLookup.Remove(key);
				}
			}

			#endregion

			/// <summary>
			/// Used for both model and type, with gvpIdentifier and list selecting the category. An
			/// unknown key creates a RequiredGvpIdentifierForAircraftCfg and appends it to list, so
			/// each identifier appears once however many files use it.
			/// </summary>
			private void AddRequiredGvpIdentifier(
					String gvpIdentifier,
					GvpContentIdentifier gvpContentIdentifier,
					EventedList<RequiredGvpIdentifier> list,
					MonitoredAircraftCfgFile aircraftCfgFile)
			{
				if (String.IsNullOrEmpty(gvpIdentifier))
				{
					return;
				}

				RequiredGvpIdentifier requiredGvpIdentifier;
				StringAndGvpContentIdentifierKey key = new StringAndGvpContentIdentifierKey(
						gvpIdentifier, gvpContentIdentifier);
				if (!this.requiredGvpIdentifierLookup.TryGetValue(key, out requiredGvpIdentifier))
				{
					requiredGvpIdentifier = new RequiredGvpIdentifierForAircraftCfg(gvpIdentifier, gvpContentIdentifier);
					this.requiredGvpIdentifierLookup[key] = requiredGvpIdentifier;
					list.Add(requiredGvpIdentifier);
				}

				((RequiredGvpIdentifierForAircraftCfg)requiredGvpIdentifier).OwningAircractCfgFiles.Add(aircraftCfgFile);
			}

			/// <summary>
			/// Returns without change when the identifier is empty or not tracked. The object
			/// leaves list and the lookup only when its last owning file is removed.
			/// </summary>
			private void RemoveRequiredGvpIdentifier(
					String gvpIdentifier,
					GvpContentIdentifier gvpContentIdentifier,
					EventedList<RequiredGvpIdentifier> list,
					MonitoredAircraftCfgFile aircraftCfgFile)
			{
				if (String.IsNullOrEmpty(gvpIdentifier))
				{
					return;
				}

				StringAndGvpContentIdentifierKey key = new StringAndGvpContentIdentifierKey(
						gvpIdentifier, gvpContentIdentifier);
				RequiredGvpIdentifier requiredGvpIdentifier;
				if (!this.requiredGvpIdentifierLookup.TryGetValue(key, out requiredGvpIdentifier))
				{
					return;
				}

				RequiredGvpIdentifierForAircraftCfg requiredGvpIdentifierForAircraftCfg =
						(RequiredGvpIdentifierForAircraftCfg)requiredGvpIdentifier;
				requiredGvpIdentifierForAircraftCfg.OwningAircractCfgFiles.Remove(aircraftCfgFile);
				if (requiredGvpIdentifierForAircraftCfg.OwningAircractCfgFiles.Count == 0)
				{
					list.Remove(requiredGvpIdentifier);
					this.requiredGvpIdentifierLookup.Remove(key);
				}
			}

			#region IEnumerable<RequiredGvpIdentifier> Members

			/// <summary>
			/// Iteration is deferred and walks the live lists one after another, so it reflects
			/// their contents at the time the caller enumerates.
			/// </summary>
			public IEnumerator<RequiredGvpIdentifier> GetEnumerator()
			{
				foreach (EventedList<RequiredGvpIdentifier> list in this.lists.Values)
				{
					foreach (RequiredGvpIdentifier requiredGvpIdentifier in list)
					{
						yield return requiredGvpIdentifier;
					}
				}
			}

			#endregion

			#region IEnumerable Members

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			#endregion

		}
    }
}
