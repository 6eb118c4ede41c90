/*
 * Lists the four verdicts a test run or step can reach.
 */
namespace Pelrifen.ModelBasedTesting
{
    public enum TestVerdict
    {
        Pass, Fail, None, Abort
    }
}
