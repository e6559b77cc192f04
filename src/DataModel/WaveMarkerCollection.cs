using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The markers of one voice of a modification.
    /// </summary>
    internal class WaveMarkerCollection : EventedList<WaveMarker>
    { }
}
