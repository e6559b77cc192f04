/*
 * GetFileName appends the member's name, giving each member its own settings file.
 */
namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    internal enum UpdateVoicepackSettingsSaveType
    {
        CurrentlyApplied,
        ToBeApplied
    }
}
