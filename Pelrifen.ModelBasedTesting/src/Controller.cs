/*
 * Runs a batch of randomly generated model-based test cases and logs them to a text file. Start
 * replaces zero or null arguments with defaults, builds a DriverImpl from the primer and adapter,
 * then calls Run once per test case. After each run it appends that run's parameters, verdict and
 * trace to the file and counts passes, fails and others. After the loop it appends a summary with
 * those counts. Every write opens the file in append mode, so repeated calls add to earlier output
 * rather than replacing it.
 */
using System;
using System.IO;
using System.Text;

namespace Pelrifen.ModelBasedTesting
{
	public class Controller
	{
		/// <summary>
		/// Appended after "MOTEST v." in every result header.
		/// </summary>
		public static string version = "1.1";

		/// <summary>
		/// Fallbacks Start substitutes when the test case count or pass probability is zero.
		/// </summary>
		public const int defaultTestCaseCount = 1;
		public const double defaultPassProbability = 0.01;
		public const string defaultAdapterName = "Simulator";

		public static void Start(IPrimer primer, IAdapter adapter, int testCaseCount, int maxTestCaseLength, double passProbability, int quiescenceTimeout, string outputfilePath, int? testCaseGenerationSeed)
		{
            Console.WriteLine("Starting tests.");

			IDriver driver = new DriverImpl(primer, adapter);

            var actualTestCaseCount = 0;
            // Zero means use the default, so a count of 0 still runs one test; a negative count is
            // kept, and the loop below then runs no times.
            if (testCaseCount == 0)
            {
                actualTestCaseCount = defaultTestCaseCount;
            }
            else
            {
                actualTestCaseCount = testCaseCount;
            }

            var actualPassProbability = 0.0;
            // Only exactly 0 falls back to 0.01; any other value, even negative or above 1,
            // reaches the driver unchanged.
            if (passProbability == 0)
            {
                actualPassProbability = defaultPassProbability;
            }
            else
            {
                actualPassProbability = passProbability;
            }

            string actualOutputfilePath;
            // Null selects MotestOutputfile.txt in the user's desktop folder.
            if (outputfilePath == null)
            {
                actualOutputfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MotestOutputfile.txt");
            }
            else
            {
                actualOutputfilePath = outputfilePath;
            }

            var passedRuns = 0;
            var failedRuns = 0;
            var otherRuns = 0;

            Console.WriteLine("Start Driver.");

            for (int i = 0; i < actualTestCaseCount; i++)
			{
				Console.Write("Starting Test Run #");
				Console.Write(i + 1);
				Console.WriteLine("...");
				// The same seed goes into every iteration, so a fixed seed makes each run draw the
				// same random sequence; with null, each run picks a fresh seed.
				var result = driver.Run(maxTestCaseLength, actualPassProbability, testCaseGenerationSeed);
				// Written before the verdict is counted, so if a file write throws, the batch
				// stops and no summary is appended.
				WriteTestResultsToFile(result, actualTestCaseCount, maxTestCaseLength, actualPassProbability, actualOutputfilePath, adapter.AdapterName);
                Console.WriteLine("Test run length: " + result.TestRun.Count.ToString());

                // Abort and None verdicts both count as other.
                switch (result.Verdict)
                {
                    case TestVerdict.Pass:
                        passedRuns++;
                        Console.WriteLine("Result: PASS");
                        break;
                    case TestVerdict.Fail:
                        failedRuns++;
                        Console.WriteLine("Result: FAIL");
                        break;
                    default:
                        otherRuns++;
                        Console.WriteLine("Result: Other");
                        break;
                }
            }

            // Appended once after all runs, below the last result block.
            WriteTestSummaryToFile(actualOutputfilePath, passedRuns, failedRuns, otherRuns);

			Console.WriteLine("Testing done.");
		}

		public static void WriteTestResultsToFile(TestResult result, int testCaseCount, int maxTestCaseLength, double passProbability, string outputfilePath, string adapterName)
		{
			var builder = new StringBuilder();

			builder.Append("--------------------------------------------------------------------------------------");
			builder.Append(Environment.NewLine);
			// ToString formats this local time using the current culture.
			var date = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
			builder.Append("MOTEST v." + version );
			builder.Append(Environment.NewLine);
			builder.Append("Tests Finished at (dd.MM.yy hh:mm:ss) " + date.ToString() + ".");
			builder.Append(Environment.NewLine);
			builder.Append(Environment.NewLine);
			builder.Append("Parameters:");
			builder.Append(Environment.NewLine);
			builder.Append("Number of Test Cases: " + testCaseCount.ToString());
			builder.Append(Environment.NewLine);
			builder.Append("Maximum Number of Steps: " + maxTestCaseLength.ToString());
			builder.Append(Environment.NewLine);
			// Converts the probability to a percentage, for example 0.5 becomes 50%.
			builder.Append("Pass Probability: " + ((1 * passProbability) * 100).ToString() + "%");
			builder.Append(Environment.NewLine);
			builder.Append("Adapter Name: " + adapterName);
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            builder.Append("Test Case generation seed: " + result.RandomSeed.ToString());
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
			builder.Append(Environment.NewLine);
			builder.Append(Environment.NewLine);
			builder.Append("result: " + result.Verdict.ToString());
			builder.Append(Environment.NewLine);

            // A remark line is written only when the remark is non-empty.
            if (result.Remark != string.Empty)
            {
                builder.Append("remark: " + result.Remark);
                builder.Append(Environment.NewLine);
            }

			builder.Append("trace: ");
			builder.Append(Environment.NewLine);

			// One action label per line, in the order the driver recorded them.
			foreach (var action in result.TestRun)
			{
				builder.Append(action.Label);
				builder.Append(Environment.NewLine);
			}

			// Passing true appends and creates the file if it is absent; the using block flushes
			// and closes the file after each result.
			using (var file = new StreamWriter(outputfilePath, true))
			{
				file.Write(builder.ToString());
			}
		}

        /// <summary>
        /// Appends the pass, fail and other counts between separator lines, plus a blank line that
        /// separates later batches.
        /// </summary>
        private static void WriteTestSummaryToFile(string outputfilePath, int passedRuns, int failedRuns, int otherRuns)
        {
            var builder = new StringBuilder();

			builder.Append("--------------------------------------------------------------------------------------");
			builder.Append(Environment.NewLine);
            builder.Append("Number of passed Test Runs: " + passedRuns.ToString());
            builder.Append(Environment.NewLine);
            builder.Append("Number of failed Test Runs: " + failedRuns.ToString());
            builder.Append(Environment.NewLine);
            builder.Append("Number of other Test Runs: " + otherRuns.ToString());
            builder.Append(Environment.NewLine);
            builder.Append("--------------------------------------------------------------------------------------");
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);

			using (var file = new StreamWriter(outputfilePath, true))
			{
				file.Write(builder.ToString());
			}
        }
	}
}
