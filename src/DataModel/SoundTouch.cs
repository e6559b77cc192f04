/*
 * P/Invoke bindings to SoundTouch's exported C functions. CreateInstance gives a handle that every
 * other call takes, and DestroyInstance must release it once. WaveFile.ChangeSpeed calls them in a
 * fixed order: sample rate, channels, tempo and pitch, then PutSamples, Flush, and ReceiveSamples
 * until it returns zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The C interface of the SoundTouch library, which changes the tempo and the pitch of audio.
    /// Under Mono on Linux the library's .dll.config maps it onto libSoundTouchDll.so.1.
    /// </summary>
    internal static class SoundTouch
    {
        private const string Library = "SoundTouch.dll";

        [DllImport(Library, EntryPoint = "soundtouch_createInstance")]
        public static extern IntPtr CreateInstance();

        [DllImport(Library, EntryPoint = "soundtouch_destroyInstance")]
        public static extern void DestroyInstance(IntPtr handle);

        [DllImport(Library, EntryPoint = "soundtouch_setSampleRate")]
        public static extern void SetSampleRate(IntPtr handle, uint sampleRate);

        [DllImport(Library, EntryPoint = "soundtouch_setChannels")]
        public static extern void SetChannels(IntPtr handle, uint channels);

        [DllImport(Library, EntryPoint = "soundtouch_setTempo")]
        public static extern void SetTempo(IntPtr handle, float tempo);

        [DllImport(Library, EntryPoint = "soundtouch_setPitchSemiTones")]
        public static extern void SetPitchSemiTones(IntPtr handle, float pitchSemiTones);

        /// <summary>
        /// The count is in frames, one value per channel, so ChangeSpeed divides the array length
        /// by the channel count.
        /// </summary>
        [DllImport(Library, EntryPoint = "soundtouch_putSamples_i16")]
        public static extern void PutSamples(IntPtr handle, short[] samples, uint sampleCount);

        /// <summary>
        /// Returns the number of frames written. The buffer must hold maxSamples times the channel
        /// count shorts, and [Out] copies the values back into it.
        /// </summary>
        [DllImport(Library, EntryPoint = "soundtouch_receiveSamples_i16")]
        public static extern uint ReceiveSamples(IntPtr handle, [Out] short[] buffer, uint maxSamples);

        [DllImport(Library, EntryPoint = "soundtouch_flush")]
        public static extern void Flush(IntPtr handle);
    }
}
