using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Modification list; takes its list behaviour from EventedList.
    /// </summary>
    internal class ModificationCollection : EventedList<Modification>
    { }
}
