/*
 * A ModificationCollection tagged with a Key of any type, which only the shown constructor sets.
 */
using Jaltavia.EditVoicepack.DataModel;
namespace Jaltavia.EditVoicepack.DomainModel
{
    internal class ModificationGroupMonitorEntry<T> : ModificationCollection
    {
        public ModificationGroupMonitorEntry(T key)
        {
            this.Key = key;
        }

        public T Key { get; private set; }
    }
}
