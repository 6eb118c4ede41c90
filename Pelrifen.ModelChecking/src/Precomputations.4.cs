/*
 * Extension methods on PropertyAnalysisTask add, remove and fetch two precomputation settings,
 * stored in the task under the fixed names "S0" and "S1". Each setting holds the data key that a
 * later computation writes its bit set under. The Get methods cast whatever the task returns for
 * that name back to the matching configuration type.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{
    public static partial class Precomputations
    {
        /// <summary>
        /// Rejects a null task before building the configuration, whose constructor in turn rejects
        /// a null key. The same object stored in the task is returned, so the caller can keep a
        /// reference to it.
        /// </summary>
        public static S0PrecomputationConfiguration AddS0Precomputation(this PropertyAnalysisTask task, string s0Key)
        {
            if (task == null)
                throw new System.ArgumentNullException(nameof(task));

            var configuration = new S0PrecomputationConfiguration(s0Key);
            task.AddConfiguration("S0", configuration);
            return configuration;
        }

        public static void RemoveS0Precomputation(this PropertyAnalysisTask task)
        {
            task.RemoveConfiguration("S0");
        }

        public static S0PrecomputationConfiguration GetS0Precomputation(this PropertyAnalysisTask task)
        {
            // A direct cast: an object of another type stored under "S0" raises
            // InvalidCastException, while a null result stays null.
            return (S0PrecomputationConfiguration)task.GetConfiguration("S0");
        }

        public sealed class S0PrecomputationConfiguration
        {
            public string S0Key { get; }

            public S0PrecomputationConfiguration(string s0Key)
            {
                if (s0Key == null)
                    throw new System.ArgumentNullException(nameof(s0Key));

                S0Key = s0Key;
            }
        }

        public static S1PrecomputationConfiguration AddS1Precomputation(this PropertyAnalysisTask task, string s1Key)
        {
            if (task == null)
                throw new System.ArgumentNullException(nameof(task));

            var configuration = new S1PrecomputationConfiguration(s1Key);
            task.AddConfiguration("S1", configuration);
            return configuration;
        }

        public static void RemoveS1Precomputation(this PropertyAnalysisTask task)
        {
            task.RemoveConfiguration("S1");
        }

        public static S1PrecomputationConfiguration GetS1Precomputation(this PropertyAnalysisTask task)
        {
            return (S1PrecomputationConfiguration)task.GetConfiguration("S1");
        }

        public sealed class S1PrecomputationConfiguration
        {
            /// <summary>
            /// Unlike S0Key this has a setter, so the key can be changed after the configuration
            /// has been added to a task.
            /// </summary>
            public string S1Key { get; set; }

            public S1PrecomputationConfiguration(string s1Key)
            {
                if (s1Key == null)
                    throw new System.ArgumentNullException(nameof(s1Key));

                S1Key = s1Key;
            }
        }
    }
}
