namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Which generated voice pack an installation has applied; None, the default, is none.
    /// </summary>
    public enum AppliedEditVoicepack
    {
        None = 0,
        Legacy,
        Licensed,
        Evaluation,
        ApiOnly
    }
}
