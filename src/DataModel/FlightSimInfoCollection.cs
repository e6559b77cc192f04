/*
 * Keeps a list of flight simulator installations in which no two entries share a
 * FlightSimulatorFolder. Add, Insert and the indexer setter each scan the stored entries and throw
 * before storing a duplicate folder.
 */
using System;
using System.Linq;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    class FlightSimInfoCollection : EventedList<FlightSimInfo>
    {
        public override void Add(FlightSimInfo item)
        {
            // Routing Add through Insert at the end keeps the duplicate check in one place.
            Insert(this.Count, item);
        }

        public override void Insert(int index, FlightSimInfo item)
        {
            foreach (FlightSimInfo existing in this)
                { if (existing.FlightSimulatorFolder == item.FlightSimulatorFolder) 
                    { throw new Exception("This Flight Simulator installation has already been added: " + item.FlightSimulatorFolder); } }

            base.Insert(index, item);
        }

        public override FlightSimInfo this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                // Assigning an entry with the folder already held at that index returns early, so
                // it is not rejected as a duplicate of itself.
                if (this.Count > index && this[index].FlightSimulatorFolder == value.FlightSimulatorFolder)
                    { return; }

                // ---- not already stored @ that position ----

                foreach (FlightSimInfo existing in this)
                { if (existing.FlightSimulatorFolder == value.FlightSimulatorFolder)
                    { throw new Exception("This Flight Simulator installation has already been added: " + value.FlightSimulatorFolder); } }

                base[index] = value;
            }
        }
    }
}
