using System;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    internal class ModificationMonitor
    {
        public ModificationMonitor(DataStorage storage, ModificationCollection thirdPartyModifications) { throw new NotImplementedException("Modifications, groups and the data file: Modification, ModificationMonitor, MyItem's rules, load, save, import and export"); }

        public EventedList<Modification> List { get; private set; }
    }
}
