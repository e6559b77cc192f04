using System;
using System.IO;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;

namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    /// <summary>
    /// The settings of the voicepack update live in the Updater folder beside the data files.
    /// </summary>
    internal static class UpdateVoicepackSettings
    {
        public static string GetFileName(UpdateVoicepackSettingsSaveType saveType)
        {
            return Path.Combine(
                SystemAccess.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EditVoicepackX", "Updater", "UpdateVoicepackSettings" + saveType + ".xml");
        }
    }
}
