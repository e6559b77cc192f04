namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// What changed in a list: a replace or a clear is told as removes and adds.
    /// </summary>
    public enum ListAction
    {
        Add,
        Remove
    }
}
