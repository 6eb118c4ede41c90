/*
 * Holds the outcome of one test run: the seed, the executed action sequence, its verdict, an
 * optional remark and an exhibition result.
 */
using System.Collections.Generic;

namespace Pelrifen.ModelBasedTesting
{
    public class TestResult
    {
        public int RandomSeed { get; }

        public List<Action> TestRun { get; }

        public TestVerdict Verdict { get; }

        public ExhibitionResult Exhibition { get; }

        public string Remark { get; }

        public TestResult(int randomSeed, List<Action> testRun, TestVerdict verdict, string remark, ExhibitionResult exhibition = ExhibitionResult.None)
        {
            RandomSeed = randomSeed;
            TestRun = testRun;
            Verdict = verdict;
            Remark = remark;
            Exhibition = exhibition;
        }

        /// <summary>
        /// Works like the other constructor, but sets Remark to an empty string instead of taking
        /// one; Exhibition still defaults to None.
        /// </summary>
        public TestResult(int randomSeed, List<Action> testRun, TestVerdict verdict, ExhibitionResult exhibition = ExhibitionResult.None)
        {
            RandomSeed = randomSeed;
            TestRun = testRun;
            Verdict = verdict;
            Remark = string.Empty;
            Exhibition = exhibition;
        }
    }
}
