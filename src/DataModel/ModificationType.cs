namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The kind of voice pack entry a modification changes; Undefined is no kind at all.
    /// </summary>
    public enum ModificationType
    {
        Undefined = 0
    }
}
