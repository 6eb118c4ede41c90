using System.Collections.Generic;

using Pelrifen.Exploration;


namespace Pelrifen.ModelBasedTesting
{
	/// <summary>
	/// State with buffer used for automatic completion of composed automata with
	/// asynchronous communication pattern.
	/// </summary>
	/// <typeparam name="T"> Defines the state type of the underlying automata.</typeparam>
	public class AsynchronousCommuncationState<T> where T : struct, IState<T>
	{
		/// <summary>
		/// State is included in both Equals and GetHashCode. States with equal buffers but
		/// different models are never equal, and equal states hash alike.
		/// </summary>
		public T State { get; }
		public List<Action> InputBuffer { get; }

		public AsynchronousCommuncationState(T state)
		{
			State = state;
			InputBuffer = new List<Action>();
		}

		public AsynchronousCommuncationState(T state, List<Action> inputBuffer)
		{
			State = state;
			// The list is stored as given, not copied. Callers pass a fresh copy so that no buffer
			// is shared.
			InputBuffer = inputBuffer;
		}

        /// <summary>
        /// A deep copy clones every buffered action, so changes to the copy's buffer do not reach
        /// the original.
        /// </summary>
        public AsynchronousCommuncationState<T> Copy() => new AsynchronousCommuncationState<T>(State, GetInputBufferCopy());

        public List<Action> GetInputBufferCopy()
        {
            var cpList = new List<Action>();

            foreach (var item in InputBuffer)
            {
                cpList.Add(item.Copy());
            }

            return cpList;
        }

        /// <summary>
        /// Stable means there is no pending input, so the state can accept new input directly.
        /// </summary>
        public bool IsStable() => InputBuffer.Count == 0;

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is AsynchronousCommuncationState<T>)
            {
               if (!State.Equals((obj as AsynchronousCommuncationState<T>).State) || (obj as AsynchronousCommuncationState<T>).InputBuffer.Count != InputBuffer.Count)
                {
                    return false;
                }

                for (int i = 0; i < InputBuffer.Count; i++)
                {
                    if (!InputBuffer[i].Equals((obj as AsynchronousCommuncationState<T>).InputBuffer[i]))
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            // For state hash s and a buffer with one action hash a, the result is (391 + s) * 23 +
            // a, in unchecked int arithmetic.
            hash = hash * 23 + State.GetHashCode();

            foreach (var item in InputBuffer)
            {
                hash = hash * 23 + item.GetHashCode();
            }

            return hash;
        }
	} 
}
