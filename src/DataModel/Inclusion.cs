namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Include and Exclude decide for the item; Inherit and Default follow the groups that hold it.
    /// The data file keeps the names in lower case.
    /// </summary>
    internal enum Inclusion
    {
        Default,
        Include,
        Exclude,
        Inherit
    }
}
