/*
 * Mirrors one aircraft.cfg file: its GENERAL section supplies the ATC type and model, and each
 * FLTSIM.n section becomes an AircraftCfgEntry in an evented list. Update takes the nested
 * dictionary from the INI reader, brings the properties and entry list in line with it, and raises
 * changing and changed notifications as values move. Section and key names are matched in upper
 * case, so the content is expected from an upper-casing read.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel;
using System.ComponentModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    public class MonitoredAircraftCfgFile : INotifyPropertyChanged, INotifyPropertyChanging
    {
        String atcType;
        String atcModel;

        /// <summary>
        /// Case-sensitive and anchored: "FLTSIM.12" matches with number 12, while "FLTSIM.A" and
        /// "fltsim.1" do not.
        /// </summary>
        private static readonly Regex fltSimCategoryNameRegex = new Regex("^FLTSIM\\.(?'number'\\d+)$", RegexOptions.Compiled );

        public MonitoredAircraftCfgFile( String path, GvpContentIdentifier gvpContentIdentifier )
        {
            this.GvpContentIdentifier = gvpContentIdentifier;
            this.Path = path;
            this.Entries = new EventedList<AircraftCfgEntry>();
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;


        public String Path
        {
            get;
            private set;
        }

        public GvpContentIdentifier GvpContentIdentifier
        {
            get;
        }

        public EventedList<AircraftCfgEntry> Entries
        {
            get;
            private set;
        }

        public String AtcType
        {
            get
            {
                return atcType;
            }
            private set
            {
                if ( atcType != value )
                {
                    RaisePropertyChanging( "AtcType" );
                    RaisePropertyChanging( "AtcTypeGvpIdentifier" );
                    atcType = value;
                    RaisePropertyChanged( "AtcType" );
                    RaisePropertyChanged( "AtcTypeGvpIdentifier" );
                }
            }
        }

        /// <summary>
        /// Derived from AtcType, which is why that setter notifies for both. "Boeing" gives
        /// "ATC_NAME BOEING", and null or empty gives null. A case-only change from "boeing" to
        /// "Boeing" still raises both notifications, since the setter compares ordinally.
        /// </summary>
        public String AtcTypeGvpIdentifier
        {
            get
            {
                if ( String.IsNullOrEmpty( AtcType ) )
                {
                    return null;
                }

                return "ATC_NAME " + AtcType.ToUpperInvariant();
            }
        }

        public String AtcModel
        {
            get
            {
                return atcModel;
            }
            private set
            {
                if ( atcModel != value )
                {
                    RaisePropertyChanging( "AtcModel" );
                    RaisePropertyChanging( "AtcModelGvpIdentifier" );
                    atcModel = value;
                    RaisePropertyChanged( "AtcModel" );
                    RaisePropertyChanged( "AtcModelGvpIdentifier" );
                }
            }
        }

        /// <summary>
        /// Same derivation from AtcModel with the AC_MODEL prefix; "B737" gives "AC_MODEL B737".
        /// </summary>
        public String AtcModelGvpIdentifier
        {
            get
            {
                if ( String.IsNullOrEmpty( AtcModel ) )
                {
                    return null;
                }

                return "AC_MODEL " + AtcModel.ToUpperInvariant();
            }
        }


        /// <summary>
        /// Entries are identified by section name, so a section present before and after keeps its
        /// AircraftCfgEntry object and is updated in place.
        /// </summary>
        internal void Update( Dictionary< String, Dictionary< String, String >> iniContent )
        {
            UpdateGeneralCategory( iniContent );

            var fltSimCategories = GetFltSimCategories( iniContent );

            // Order is important
            RemoveObsoleteEntries( fltSimCategories );
            AddNewAndUpdateExisting( fltSimCategories );
        }

        /// <summary>
        /// New sections are appended at the end of Entries. The number comes from the regex group
        /// through Int32.Parse, so a value beyond Int32 range such as FLTSIM.3000000000 throws
        /// OverflowException out of Update after removal has already run.
        /// </summary>
        void AddNewAndUpdateExisting( Dictionary<string, Dictionary<string, string>> fltSimCategories )
        {
            foreach ( var categoryEntry in fltSimCategories )
            {
                AircraftCfgEntry existing = null;

                foreach ( var entry in Entries )
                {
                    if ( entry.CategoryName == categoryEntry.Key )
                    {
                        existing = entry;
                        break;
                    }
                }

                if ( existing == null )
                {
                    var number = Int32.Parse( fltSimCategoryNameRegex.Match( categoryEntry.Key ).Groups[ "number" ].Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture );

                    existing = new AircraftCfgEntry( this, number, categoryEntry.Key, categoryEntry.Value );
                    this.Entries.Add( existing );
                }
                else
                {
                    existing.Update( categoryEntry.Value );
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be checked.
        /// </summary>
        void RemoveObsoleteEntries( Dictionary<string, Dictionary<string, string>> fltSimCategories )
        {
            for ( var i = Entries.Count - 1; i >= 0; i-- )
            {
                if ( !fltSimCategories.ContainsKey( Entries[ i ].CategoryName ) )
                {
                    Entries.RemoveAt( i );
                }
            }
        }

        Dictionary<string, Dictionary<string, string>> GetFltSimCategories(Dictionary<string, Dictionary<string, string>> iniContent)
        {
            var fltSimCategories = new Dictionary<string, Dictionary<string, string>>();

            foreach ( var category in iniContent )
            {
                if ( fltSimCategoryNameRegex.IsMatch( category.Key ) )
                {
                    fltSimCategories[ category.Key ] = category.Value;
                }
            }

            return fltSimCategories;
        }

        /// <summary>
        /// TryGetValue sets temp to null for a missing key, so a GENERAL section without ATC_MODEL
        /// clears AtcModel; with no GENERAL section both are cleared.
        /// </summary>
        void UpdateGeneralCategory( Dictionary<string, Dictionary<string, string>> iniContent )
        {
            Dictionary<String, String> general;

            if ( iniContent.TryGetValue( "GENERAL", out general ) )
            {
                String temp;
                general.TryGetValue( "ATC_TYPE", out temp );

                AtcType = temp;

                general.TryGetValue( "ATC_MODEL", out temp );

                AtcModel = temp;
            }
            else
            {
                AtcModel = null;
                AtcType = null;
            }
        }


        void RaisePropertyChanged( String propertyName )
        {
            var ev = PropertyChanged;

            if ( ev != null )
            {
                ev( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }


        void RaisePropertyChanging( String propertyName )
        {
            var ev = PropertyChanging;

            if ( ev != null )
            {
                ev( this, new PropertyChangingEventArgs( propertyName ) );
            }
        }


        public override string ToString()
        {
            return this.Path;
        }
    }
}
