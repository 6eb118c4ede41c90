/*
 * Accumulates results over several test cases: passed and failed traces as lists of strings, a
 * test case counter and an all-passed flag, none of them derived from the others.
 */
using System.Collections.Generic;

namespace Pelrifen.ModelBasedTesting
{
    public class TestResults
    {
        private bool allPassed;

        /// <summary>
        /// Starts false and is never set from the traces here, so callers must assign it
        /// themselves.
        /// </summary>
        public bool AllPassed
        {
            get { return allPassed; }
            set { allPassed = value; }
        }

        private List<List<string>> passedTraces;

        public List<List<string>> PassedTraces
        {
            get { return passedTraces; }
        }

        private List<List<string>> failedTraces;

        public List<List<string>> FailedTraces
        {
            get { return failedTraces; }
        }

        private int testCaseCount;

        public int TestCaseCount
        {
            get { return testCaseCount; }
        }
        
        public TestResults()
        {
            allPassed = false;
            passedTraces = new List<List<string>>();
            failedTraces = new List<List<string>>();
            testCaseCount = 0;
        }

        public void AddPassedTrace(List<string> trace)
        {
            passedTraces.Add(trace);
        }

        public void AddFailedTrace(List<string> trace)
        {
            failedTraces.Add(trace);
        }

        /// <summary>
        /// Counts test cases separately from the trace lists, so the count need not equal the
        /// number of stored traces.
        /// </summary>
        public void IncrementTestCaseCount()
        {
            testCaseCount++;
        }
    }
}
