namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// A named position in a voice's audio, in samples. It adds itself to the markers it is made
    /// for.
    /// </summary>
    internal class WaveMarker
    {
        public WaveMarker(int position, string name, WaveMarkerCollection markers)
        {
            this.Position = position;
            this.Name = name;
            markers.Add(this);
        }

        public int Position { get; private set; }

        public string Name { get; private set; }
    }
}
