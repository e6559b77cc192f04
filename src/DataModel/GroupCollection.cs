/*
 * Event-raising list that holds a group's child groups.
 */
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    class GroupCollection : EventedList<Group>
    { }
}
