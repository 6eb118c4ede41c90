using System;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines an implementation of <see cref="Random"/> that throws an <see cref="ExplorationException"/>
    /// if invoked.
    /// </summary>
    public sealed class ElectricRandom : Random
    {
        /// <summary>
        /// Never null: both constructors set it, and the second rejects null.
        /// </summary>
        private readonly string exceptionMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ElectricRandom"/> class.
        /// </summary>
        public ElectricRandom()
        {
            this.exceptionMessage = "Sampling from probability distributions is not allowed.";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ElectricRandom"/> class.
        /// </summary>
        /// <param name="exceptionMessage">The exception message to use.</param>
        public ElectricRandom(string exceptionMessage)
        {
            if (exceptionMessage == null)
                throw new ArgumentNullException("exceptionMessage");

            this.exceptionMessage = exceptionMessage;
        }

        #region Random Members

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <returns>Does not return.</returns>
        protected override double Sample()
        {
            // Every public sampling method is overridden as well as Sample, so that no path
            // through the base Random implementation returns a value.
            throw new ExplorationException(exceptionMessage, null);
        }

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <param name="buffer">The array to do nothing with.</param>
        public override void NextBytes(byte[] buffer)
        {
            // Throws before touching the buffer, so its contents are left unchanged.
            throw new ExplorationException(exceptionMessage, null);
        }

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <returns>Does not return.</returns>
        public override int Next()
        {
            throw new ExplorationException(exceptionMessage, null);
        }

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <param name="minValue">The first parameter to ignore.</param>
        /// <param name="maxValue">The second parameter to ignore.</param>
        /// <returns>Does not return.</returns>
        public override int Next(int minValue, int maxValue)
        {
            throw new ExplorationException(exceptionMessage, null);
        }

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <param name="maxValue">The parameters to ignore.</param>
        /// <returns>Does not return.</returns>
        public override int Next(int maxValue)
        {
            throw new ExplorationException(exceptionMessage, null);
        }

        /// <summary>
        /// Throws an <see cref="ExplorationException"/>.
        /// </summary>
        /// <returns>Does not return.</returns>
        public override double NextDouble()
        {
            throw new ExplorationException(exceptionMessage, null);
        }

        #endregion
    }
}
