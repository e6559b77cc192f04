/*
 * Holds one immutable pitch-shift variation with flags for the simulator bitness it applies to. It
 * sorts by semitone value and prints that value with two decimals in invariant culture.
 */
using System;

namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    public class UpdateVoicepackVariation : IComparable<UpdateVoicepackVariation>
    {
        internal UpdateVoicepackVariation(float pitchShiftSemitones, bool applyTo32BitSimulators, bool applyTo64BitSimulators)
        {
            this.PitchShiftSemitones = pitchShiftSemitones;
            this.ApplyTo32BitSimulators = applyTo32BitSimulators;
            this.ApplyTo64BitSimulators = applyTo64BitSimulators;
        }

        public float PitchShiftSemitones { get; }
        public bool ApplyTo32BitSimulators { get; }
        public bool ApplyTo64BitSimulators { get; }

        public int CompareTo(UpdateVoicepackVariation other)
        {
            // A null other counts as 0 semitones, so 1.5 sorts after null and -2 sorts before it.
            return PitchShiftSemitones.CompareTo(other?.PitchShiftSemitones ?? 0);
        }

        public override string ToString()
        {
            return this.PitchShiftSemitones.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
