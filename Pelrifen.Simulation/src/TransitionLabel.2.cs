using System;
using System.Globalization;
using System.Linq;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Stores the label for a transition as either a string label,
    /// or a numerical delay value.
    /// </summary>
    public struct TransitionLabel
    {
        private readonly bool isDelayTransition;
        private readonly string label;
        private readonly double delay;

        /// <summary>
        /// Constructs a transition label from a string label.
        /// No validity checks are performed.
        /// </summary>
        public TransitionLabel(string label)
        {
            this.isDelayTransition = false;
            this.label = label;
            this.delay = 0.0;
        }


        /// <summary>
        /// Constructs a transition label from a delay value.
        /// No validity checks are performed.
        /// </summary>
        public TransitionLabel(double delay)
        {
            this.isDelayTransition = true;
            this.label = null;
            this.delay = delay;
        }


        /// <summary>
        /// Indicates whether the transition label represents a delay transition.
        /// </summary>
        public bool IsDelayTransition
        {
            get { return isDelayTransition; }
        }


        /// <summary>
        /// The string label stored in this transition label
        /// or null if this is a delay transition.
        /// </summary>
        public string Label
        {
            get { return label; }
        }


        /// <summary>
        /// The delay label stored in this transition label.
        /// This is only a valid value if <see cref="IsDelayTransition"/>
        /// is true.
        /// </summary>
        public double Delay
        {
            get { return delay; }
        }


        /// <see cref="object.ToString()"/>
        public override string ToString()
        {
            return ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Formats the label using the given format provider.
        /// </summary>
        public string ToString(IFormatProvider provider)
        {
            // A null string label prints as τ.
            return isDelayTransition ? DelayToString(provider, delay) : (label ?? "τ");
        }

        #region Private methods
        private static string DelayToString(IFormatProvider provider, double delay)
        {
            if (double.IsPositiveInfinity(delay))
                return "∞";
            else if (double.IsNegativeInfinity(delay))
                return "-∞";
            else if (delay < 0.0 || double.IsNaN(delay))
                return "𝛿";
            else
                return delay.ToString(provider);
        }
        #endregion

        #region Conversion operators
        /// <summary>
        /// Converts a double value to a <see cref="TransitionLabel"/>.
        /// </summary>
        public static implicit operator TransitionLabel(double value)
        {
            return new TransitionLabel(value);
        }

        /// <summary>
        /// Converts a string value to a <see cref="TransitionLabel"/>.
        /// </summary>
        public static implicit operator TransitionLabel(string value)
        {
            return new TransitionLabel(value);
        }
        #endregion
    }
}
