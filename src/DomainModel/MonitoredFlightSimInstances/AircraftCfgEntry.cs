using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    /// <summary>
    /// This class holds a aircraft configuration entry in an aircraft.cfg file.![An UML diagram of this class](https://yuml.me/diagram/scruffy;dir:rl/class/[AircraftCfgEntry]::owner-%3E[AircraftCfgEntry|+Owner;+GvpContentIdentifier;+Index;+CategoryName;+IsDeleted;+IsModified;+Title;+AtcId;+AtcAirline;+AtcAirlineGvpIdentifier;+AtcFlightNumber|+Update()])
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanging" />
    public class AircraftCfgEntry : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when a property value is changing.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Gets the owner of this aircraft configuration entry.
        /// </summary>
        public MonitoredAircraftCfgFile Owner { get; }

        /// <summary>
        /// Gets the GVP content identifier used to configure the voicepack for this instance of the
        /// aircraft.
        /// </summary>
        public GvpContentIdentifier GvpContentIdentifier => Owner.GvpContentIdentifier;

        /// <summary>
        /// Gets the category name.
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// Gets the title identifier of the aircraft
        /// </summary>
        public string Title
        {
            get => title;

            // The setter is private; values change only through Update, so all notifications come
            // from there.
            private set
            {
                // Ordinal string comparison: assigning an equal value raises no events, so
                // repeated updates with unchanged file content stay silent.
                if ( title != value )
                {
                    RaisePropertyChanging();
                    title = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the Air Traffic Control transponder entry of the aircraft.
        /// </summary>
        public string AtcId
        {
            get => atcId;

            private set
            {
                if ( atcId != value )
                {
                    RaisePropertyChanging();
                    atcId = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets an airline code for this aircraft.
        /// </summary>
        public string AtcAirline
        {
            get => atcAirline;

            private set
            {
                if ( atcAirline != value )
                {
                    RaisePropertyChanging();
                    // The derived identifier depends only on the airline, so its changing and
                    // changed events are raised together with this property's, keeping bound views
                    // of both in step.
                    RaisePropertyChanging( nameof( AtcAirlineGvpIdentifier ) );
                    atcAirline = value;
                    RaisePropertyChanged();
                    // The changed events are raised only after the field is written, so a handler
                    // reading either property sees the new value; the derived one is recomputed on
                    // each read.
                    RaisePropertyChanged( nameof( AtcAirlineGvpIdentifier ) );
                }
            }
        }

        /// <summary>
        /// Gets a GVP content identifier for an aircraft's airline, or <code>null</code> if this instance has
        /// no airline ("AtcAirline" is <code>null</code> or empty).
        /// </summary>
        public string AtcAirlineGvpIdentifier
            => !string.IsNullOrEmpty( AtcAirline ) ? $"AIRLINE {AtcAirline.ToUpperInvariant()}" : null;

        /// <summary>
        /// Gets the aircraft flight number.
        /// </summary>
        public string AtcFlightNumber
        {
            get => atcFlightNumber;

            private set
            {
                if ( atcFlightNumber != value )
                {
                    RaisePropertyChanging();
                    atcFlightNumber = value;
                    RaisePropertyChanged();
                }
            }
        }
        private string title;
        private string atcId;
        private string atcAirline;
        private string atcFlightNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="AircraftCfgEntry" /> class from an INI file
        /// section.
        /// </summary>
        /// <param name="owner">The owner instance.</param>
        /// <param name="index">The index of this entry in the aircraft configuration file.</param>
        /// <param name="categoryName">The category (= configuration section) name.</param>
        /// <param name="iniSectionContent">
        /// The content of the aircraft configuration file section this instance of
        /// <see cref="AircraftCfgEntry"
        /// /> is
        /// initialized from (created from). The key of the dictionary is the entry name (left hand
        /// side of the = sign), the value is the entry value.
        /// </param>
        public AircraftCfgEntry( MonitoredAircraftCfgFile owner, int index, string categoryName, Dictionary<string, string> iniSectionContent )
        {
            // Owner is read by the identifier and ToString without a null check, so those members
            // throw if no owner is given.
            Owner = owner;
            Index = index;
            CategoryName = categoryName;

            // Runs after Owner, Index and CategoryName are set; no handler can be attached yet, so
            // the initial values raise events to nobody.
            Update( iniSectionContent );
        }

        /// <summary>
        /// Gets the index of this entry in the aircraft configuration file.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Update this instance.
        /// </summary>
        /// <param name="iniSectionContent">
        /// The content of the aircraft configuration file section this instance of
        /// <see cref="AircraftCfgEntry"
        /// /> is
        /// initialized from (created from). The key of the dictionary is the entry name (left hand
        /// side of the = sign), the value is the entry value.
        /// </param>
        public void Update( Dictionary<string, string> iniSectionContent )
        {
            // The key is the property name in upper case, "TITLE", matching the upper-case keys
            // looked up below; a dictionary with other casing finds nothing unless its comparer
            // ignores case.
            iniSectionContent.TryGetValue( nameof( Title ).ToUpperInvariant(), out var s );
            // A missing key leaves the value null, so an entry whose section lacks the key clears
            // the property and raises change events if it had a value.
            Title = s;

            // Each field is read and assigned independently; listeners may observe some properties
            // already updated while later ones still hold old values.
            iniSectionContent.TryGetValue( "ATC_ID", out s );
            AtcId = s;

            iniSectionContent.TryGetValue( "ATC_AIRLINE", out s );
            // For example, "abc" here makes the airline identifier "AIRLINE ABC"; null or empty
            // makes it null.
            AtcAirline = s;

            iniSectionContent.TryGetValue( "ATC_FLIGHT_NUMBER", out s );
            AtcFlightNumber = s;
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void RaisePropertyChanged( [CallerMemberName] string propertyName = null ) => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

        /// <summary>
        /// Raises the <see cref="PropertyChanging" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void RaisePropertyChanging( [CallerMemberName] string propertyName = null ) => PropertyChanging?.Invoke( this, new PropertyChangingEventArgs( propertyName ) );

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString() => $"{CategoryName} {Owner.Path}";
    }
}
