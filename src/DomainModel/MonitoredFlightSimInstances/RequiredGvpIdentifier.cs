/*
 * Represents an identifier string required for a content identifier. One subclass tracks the
 * aircraft.cfg files that need it, and the other tracks individual entries. The base holds only
 * the two values, set once at construction.
 */
using System;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    public abstract class RequiredGvpIdentifier
    {
        internal RequiredGvpIdentifier( String gvpIdentifier, GvpContentIdentifier gvpContentIdentifier )
        {
            GvpContentIdentifier = gvpContentIdentifier;
            this.GvpIdentifier = gvpIdentifier;
        }

        public String GvpIdentifier
        {
            get;
        }

        public GvpContentIdentifier GvpContentIdentifier
        {
            get;
        }
    }


    public class RequiredGvpIdentifierForAircraftCfg : RequiredGvpIdentifier
    {
        public RequiredGvpIdentifierForAircraftCfg( String gvpIdentifier, GvpContentIdentifier gvpContentIdentifier ) : base( gvpIdentifier, gvpContentIdentifier )
        {
        }

        /// <summary>
        /// Starts empty; these types only expose the list and never change it.
        /// </summary>
        public EventedList< MonitoredAircraftCfgFile > OwningAircractCfgFiles
        {
            get;
        } = new EventedList< MonitoredAircraftCfgFile >();
    }


    public class RequiredGvpIdentifierForAircraftCfgEntry : RequiredGvpIdentifier
    {
        public RequiredGvpIdentifierForAircraftCfgEntry( String gvpIdentifier, GvpContentIdentifier gvpContentIdentifier ) :
            base( gvpIdentifier, gvpContentIdentifier )
        {
        }


        public EventedList< AircraftCfgEntry > OwningAircractCfgEntries
        {
            get;
        } = new EventedList< AircraftCfgEntry >();
    }
}
