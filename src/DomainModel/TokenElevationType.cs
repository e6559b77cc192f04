namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// The elevation type of a process token, with the values of Windows' TOKEN_ELEVATION_TYPE.
    /// </summary>
    internal enum TokenElevationType
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }
}
