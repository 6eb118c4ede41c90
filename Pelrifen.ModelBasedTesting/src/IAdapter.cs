/*
 * Declares contracts for an adapter that sends inputs to and receives actions from the tested
 * system, and for a driver whose runs return a TestResult.
 */
using System;
namespace Pelrifen.ModelBasedTesting
{
    public enum ExhibitionResult
    {
        Hit, Miss, None
    }

    public interface IAdapter
    {
        string AdapterName { get; }
        void SendInput(Action input);
        Action ReceiveAction();
        void Reset();
        void Stop();
        void Shutdown();
    }

    public interface IDriver
    {
        TestResult Run(int maxTestCaseLength, double passProbability, int? randomSeed = null);
        void Shutdown();
    }
}
