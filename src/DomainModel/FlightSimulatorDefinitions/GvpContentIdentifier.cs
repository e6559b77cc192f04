namespace Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions
{
    /// <summary>
    /// The voice set a voice pack holds. The names are data: they reach file names and the data
    /// file's voiceset attribute, upper-cased, and are parsed back without regard to case.
    /// </summary>
    public enum GvpContentIdentifier
    {
        Fsx,
        Fsw,
        X_FSX
    }
}
