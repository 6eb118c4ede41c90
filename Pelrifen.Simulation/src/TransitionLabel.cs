/*
 * Holds either a named transition or a delay, and prints it with special symbols for an unnamed
 * label or an unusual delay value.
 */
using System;
using System.Globalization;

namespace Pelrifen.Simulation {
    public struct TransitionLabel {
        private readonly bool isDelayTransition;
        private readonly string label;
        private readonly double delay;

        /// <summary>
        /// A null label, which default(TransitionLabel) or a converted null string also produce,
        /// prints as "τ".
        /// </summary>
        public TransitionLabel(string label) {
            this.isDelayTransition = false;
            this.label = label;
            this.delay = 0;
        }

        public TransitionLabel(double delay) {
            this.isDelayTransition = true;
            this.label = null;
            this.delay = delay;
        }

        public bool IsDelayTransition => isDelayTransition;

        public string Label => label;

        public double Delay => delay;

        public override string ToString() {
            return ToString(CultureInfo.CurrentCulture);
        }
        
        public string ToString(IFormatProvider provider) {
            if (isDelayTransition) return DelayToString(provider, delay);
            return label ?? "τ";
        }

        private static string DelayToString(IFormatProvider provider, double delay) {
            // Infinities are tested before the sign check, so negative infinity prints "-∞" rather
            // than "𝛿"; -1.5 or NaN print "𝛿".
            if (double.IsPositiveInfinity(delay)) return "∞";
            if (double.IsNegativeInfinity(delay)) return "-∞";
            if (delay < 0 || double.IsNaN(delay)) return "𝛿";
            return delay.ToString(provider);
        }

        /// <summary>
        /// These implicit conversions let a double or a string be passed wherever a TransitionLabel
        /// is expected.
        /// </summary>
        public static implicit operator TransitionLabel(double value) => new TransitionLabel(value);

        public static implicit operator TransitionLabel(string value) => new TransitionLabel(value);
    }
}
