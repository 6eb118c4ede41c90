/*
 * Wraps another Random and forwards each overridden sampling call to it while setting a flag, so a
 * caller can ask DidSample whether any of those calls occurred since construction or the last
 * Reset.
 */
using System;

namespace Pelrifen.Exploration
{
    internal sealed class WatchedRandom : Random
    {
        private readonly Random watchedRng;
        /// <summary>
        /// Set by each overridden sampling method and cleared only by Reset.
        /// </summary>
        private bool didSample;

        public WatchedRandom(Random watchedRng)
        {
            if (watchedRng == null)
            {
                throw new ArgumentNullException(nameof(watchedRng));
            }

            this.watchedRng = watchedRng;
        }

        public override void NextBytes(byte[] buffer)
        {
            this.didSample = true;
            this.watchedRng.NextBytes(buffer);
        }

        public override int Next()
        {
            this.didSample = true;
            return this.watchedRng.Next();
        }

        public override int Next(int minValue, int maxValue)
        {
            this.didSample = true;
            return this.watchedRng.Next(minValue, maxValue);
        }

        public override int Next(int maxValue)
        {
            this.didSample = true;
            return this.watchedRng.Next(maxValue);
        }

        public override double NextDouble()
        {
            this.didSample = true;
            return this.watchedRng.NextDouble();
        }

        public bool DidSample => this.didSample;

        /// <summary>
        /// Callers clear the flag before the section they want to watch, then read DidSample
        /// afterwards.
        /// </summary>
        public void Reset()
        {
            this.didSample = false;
        }
    }
}
