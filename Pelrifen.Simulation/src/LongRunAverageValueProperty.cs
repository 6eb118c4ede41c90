/*
 * Recognizes long-run average (steady-state) reward properties and evaluates them on simulated
 * runs. IsCompatible accepts an initial-state filter whose value is a steady-state value,
 * optionally compared with a numeric bound, and records which reward kinds are needed as indices
 * into the state and jump expression arrays. CreateRunEvaluator turns those indices into network
 * expression references and builds an evaluator that skips a transient warm-up period, then
 * integrates rate rewards over delays and adds jump rewards until the evaluation duration is
 * reached. The evaluator keeps its progress in a cloneable State object exchanged through
 * CurrentState, and Reset starts a new averaging window while keeping the totals.
 */
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Pelrifen.Simulation
{
	internal sealed class LongRunAverageValueProperty : ISimulationProperty
	{
		/// <summary>
		/// Fixed identifier exposed through Id.
		/// </summary>
		private static readonly Guid id = new Guid("BC3B0DD4-E1A9-4654-8961-FEC318683530");

		public Guid Id
		{
			get
			{
				return id;
			}
		}

		public SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh)
		{
			// Each early return of null below means the property has a shape this class does not
			// handle.
			var result = new SimulationPropertyInfo() { Kind = SimulationPropertyKinds.LongRunAverage, Settings = new LongRunAverageValuePropertySettings(), TimeBounds = Array.Empty<Expression>() };
			var data = new LongRunAverageValuePropertyData();
			result.Data = data;

			Expression stateExpression = null, jumpExpression = null;

			// Only properties evaluated from the initial state qualify; pf stays usable afterwards
			// because the pattern matched.
			if (!(property.Expression is PropertyFilter pf && pf.States is InitialStatePredicate))
			{
				return null;
			}
			Expression probability = pf.Values;

			// qualitative bounds
			if (probability is Comparison comparison)
			{
				result.Kind |= SimulationPropertyKinds.Qualitative;

				// A bound written first, as in 0.5 < S(...), is flipped so the steady-state value
				// sits on the left before the shape check below.
				if (comparison.Right is SteadyStateValue)
				{
					comparison = comparison.Flip();
				}
				if (!(comparison.Right is NumericValue bound && comparison.Left is SteadyStateValue))
				{
					return null;
				}
				result.ComparisonBound = bound.Value;
				result.ComparisonOperator = comparison.Operator;
				probability = comparison.Left;
			}
			else
			{
				result.Kind |= SimulationPropertyKinds.Quantitative;
			}

			if (!(probability is SteadyStateValue ssv))
			{
				return null;
			}
			// The maximum variant selects maximum resolution; every other steady-state value
			// selects minimum.
			result.NondeterminismResolution = ssv is MaximumSteadyStateValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;

			if (ssv.Expression.ContainsPropertyOperator())
			{
				return null;
			}

			// Steps accumulation makes the expression a jump reward and Time accumulation makes it
			// a rate reward. Each list holds at most one expression, so a used reward is always at
			// index 0 and an unused one is -1. With both flags set, the same expression is used in
			// both lists.
			if ((ssv.Accumulation & RewardAccumulations.Steps) != RewardAccumulations.Steps)
			{
				data.JumpRewardIndex = -1;
			}
			else
			{
				data.JumpRewardIndex = 0;
				jumpExpression = ssv.Expression;
			}
			if ((ssv.Accumulation & RewardAccumulations.Time) != RewardAccumulations.Time)
			{
				data.RateRewardIndex = -1;
			}
			else
			{
				data.RateRewardIndex = 0;
				stateExpression = ssv.Expression;
			}
			data.RateRewardExpression = stateExpression;
			data.JumpRewardExpression = jumpExpression;

			// This check runs after data has been filled in, but a clock-dependent reward still
			// rejects the whole property.
			if ((ssv.Expression.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0)
			{
				return null;
			}

			// Array positions must match the indices stored in data, because the evaluator later
			// looks them up by those indices.
			result.StateExpressions = stateExpression == null ? Array.Empty<Expression>() : new Expression[] { stateExpression };
			result.JumpExpressions = jumpExpression == null ? Array.Empty<Expression>() : new Expression[] { jumpExpression };
			return result;
		}

		public void SerializeData(BinaryWriter writer, object data)
		{
			((LongRunAverageValuePropertyData)data).Serialize(writer);
		}

		public object DeserializeData(BinaryReader reader)
		{
			var result = new LongRunAverageValuePropertyData();
			result.Deserialize(reader);
			return result;
		}

		public void SerializeSettings(BinaryWriter writer, object settings)
		{
			((LongRunAverageValuePropertySettings)settings).Serialize(writer);
		}

		public object DeserializeSettings(BinaryReader reader)
		{
			return new LongRunAverageValuePropertySettings(reader);
		}

		public Expression GetTargetSetExpression(object data)
		{
			// A target set is derived only for a pure rate reward that is a choice with numeric
			// zero as its alternative, for example a reward that is zero outside some condition;
			// the condition is returned. Any other reward gives null.
			var d = (LongRunAverageValuePropertyData)data;
			if (d.JumpRewardExpression == null)
			{
				if (d.RateRewardExpression is Choice choice && NumericValue.Zero.Equals(choice.Alternative))
				{
					return choice.Condition;
				}
			}
			return null;
		}

		/// <summary>
		/// Only the two indices are serialized, so after DeserializeData both expressions are null
		/// and GetTargetSetExpression returns null.
		/// </summary>
		internal class LongRunAverageValuePropertyData : IBinarySerializable
		{
			public int RateRewardIndex { get; set; }
			public int JumpRewardIndex { get; set; }

			public Expression RateRewardExpression { get; set; }
			public Expression JumpRewardExpression { get; set; }

			public LongRunAverageValuePropertyData()
			{
			}

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(RateRewardIndex);
				writer.Write(JumpRewardIndex);
			}

			public void Deserialize(BinaryReader reader)
			{
				RateRewardIndex = reader.ReadInt32();
				JumpRewardIndex = reader.ReadInt32();
			}

			/// <summary>
			/// Hash and equality use only the indices, matching what is serialized.
			/// </summary>
			public override int GetHashCode()
			{
				return HashCode.Combine(412910302, RateRewardIndex, JumpRewardIndex);
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as LongRunAverageValuePropertyData);
			}

			public bool Equals(LongRunAverageValuePropertyData other)
			{
				return other != null && (RateRewardIndex, JumpRewardIndex) == (other.RateRewardIndex, other.JumpRewardIndex);
			}
		}

		/// <summary>
		/// Per-run progress: TransientTime counts warm-up time, Time counts evaluated time capped
		/// at the evaluation duration, and the SinceReset fields cover the current averaging
		/// window.
		/// </summary>
		private class State : PropertyRunEvaluatorState
		{
			public double TransientTime;

			public double Time;
			public double TimeSinceReset;

			public double Reward;
			public double RewardSinceReset;

			public bool IsTransient;
			public bool IsInfinity;
			public bool IsDone;

			public State() { }

			/// <summary>
			/// Copies every field so that a clone taken through Clone evolves independently of the
			/// live state.
			/// </summary>
			public State(State other)
			{
				TransientTime = other.TransientTime;
				Time = other.Time;
				TimeSinceReset = other.TimeSinceReset;
				Reward = other.Reward;
				RewardSinceReset = other.RewardSinceReset;
				IsTransient = other.IsTransient;
				IsInfinity = other.IsInfinity;
				IsDone = other.IsDone;
			}

			public override PropertyRunEvaluatorState Clone()
			{
				return new State(this);
			}
		}

		public sealed class LongRunAverageValueRunEvaluator<T> : PropertyRunEvaluator<T>
			where T : struct, IState<T>
		{
			/// <summary>
			/// A value of -1 means that reward kind is not used.
			/// </summary>
			private readonly int rateRewardExpressionRef;
			private readonly int jumpRewardExpressionRef;

			private readonly double transientDuration;
			private readonly double evaluationDuration;

			/// <summary>
			/// The constructor does not assign this; CurrentState must be set, for example with a
			/// ConstructState result, before OnStart.
			/// </summary>
			private State myState;

			internal LongRunAverageValueRunEvaluator(Network<T> network, int[] stateExpressionRefs, int[] jumpExpressionRefs, LongRunAverageValuePropertyData data, LongRunAverageValuePropertySettings settings)
				: base(network, null)
			{
				rateRewardExpressionRef = data.RateRewardIndex == -1 ? -1 : stateExpressionRefs[data.RateRewardIndex];
				jumpRewardExpressionRef = data.JumpRewardIndex == -1 ? -1 : jumpExpressionRefs[data.JumpRewardIndex];
				transientDuration = settings.TransientDuration;
				evaluationDuration = settings.EvaluationDuration;
			}

			public override PropertyRunEvaluatorState ConstructState()
			{
				return new State();
			}

			/// <summary>
			/// Once the run is done, predicates are ignored. Before that, a deadlock or timelock
			/// throws TimelockException, and a detected cycle throws InvalidOperationException.
			/// </summary>
			private void UpdateStatus(StatePredicates statePredicates)
			{
				if (!myState.IsDone)
				{
					if (statePredicates.HasFlag(StatePredicates.DeadlockAndTimelock))
					{
						throw new TimelockException("Encountered a timelock during long-run average simulation.");
					}
					if (statePredicates.HasFlag(StatePredicates.CycleDetected))
					{
						throw new InvalidOperationException();
					}
				}
			}

			/// <summary>
			/// Only the purely discrete overload is supported; it clears every field and starts in
			/// the transient phase.
			/// </summary>
			public override void OnStart(ref T initialState, StatePredicates statePredicates)
			{
				myState.TransientTime = 0.0;
				myState.Time = 0.0;
				myState.TimeSinceReset = 0.0;
				myState.Reward = 0.0;
				myState.RewardSinceReset = 0.0;
				myState.IsTransient = true;
				myState.IsInfinity = false;
				myState.IsDone = false;
				UpdateStatus(statePredicates);
			}

			public override void OnStart(ref T initialState, double[] initialContinuousState, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
			{
				// An infinite delay means the run stays in this state forever, so it jumps
				// straight to the end with a constant rate reward. TimeSinceReset must be computed
				// before Time is overwritten. For example, with duration 100 and Time 40, the
				// window becomes 60, Reward becomes r*100 and RewardSinceReset becomes r*60.
				if (double.IsPositiveInfinity(delay))
				{
					var stateReward = rateRewardExpressionRef == -1 ? 0.0 : network.GetRealExpressionValue(ref state, rateRewardExpressionRef);

					myState.TransientTime = transientDuration;
					myState.TimeSinceReset = evaluationDuration - myState.Time;
					myState.Time = evaluationDuration;
					myState.Reward = stateReward * myState.Time;
					myState.RewardSinceReset = stateReward * myState.TimeSinceReset;
					myState.IsTransient = false;
					myState.IsInfinity = true;
					myState.IsDone = true;
				}
				else
				{
					// The part of a delay that passes the warm-up end carries over into
					// evaluation. With transientDuration 10, TransientTime 8 and delay 5,
					// TransientTime reaches 13, delay becomes 3 and the run leaves the transient
					// phase.
					if (myState.IsTransient)
					{
						myState.TransientTime += delay;
						if (myState.TransientTime >= transientDuration)
						{
							delay = myState.TransientTime - transientDuration;
							myState.TransientTime = transientDuration;
							myState.IsTransient = false;
						}
					}
					if (!myState.IsTransient)
					{
						myState.Time += delay;
						// The delay is clipped at the evaluation end. With duration 100, Time 98
						// and delay 3, only 2 is counted and IsDone is set. Reaching exactly 100
						// does not set IsDone, but any later delay is clipped to zero.
						if (myState.Time > evaluationDuration)
						{
							delay -= myState.Time - evaluationDuration;
							myState.Time = evaluationDuration;
							myState.IsDone = true;
						}
						myState.TimeSinceReset += delay;
						if (rateRewardExpressionRef != -1)
						{
							// The rate reward is read from the state before the delay and
							// multiplied by the delay length, so it is treated as constant across
							// the delay.
							var currentReward = network.GetRealExpressionValue(ref state, rateRewardExpressionRef) * delay;
							myState.Reward += currentReward;
							myState.RewardSinceReset += currentReward;
						}
					}
				}
				UpdateStatus(statePredicates);
			}

			public override void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay)
			{
				throw new NotSupportedException();
			}

			public override void OnAfterDelay(ref T state, StatePredicates statePredicates)
			{
				UpdateStatus(statePredicates);
			}

			public override void OnAfterDelay(ref T state, double[] continuousState, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
			{
				// The jump reward comes from the precomputed expression values and is added
				// regardless of IsTransient or IsDone.
				if (jumpRewardExpressionRef != -1)
				{
					var currentReward = expressionValues[jumpRewardExpressionRef];
					myState.Reward += currentReward;
					myState.RewardSinceReset += currentReward;
				}

				UpdateStatus(nextStatePredicates);
			}

			public override void OnJump(ref T nextState, double[] nextContinuousState, StatePredicates nextStatePredicates, double[] expressionValues)
			{
				throw new NotSupportedException();
			}

			public override void OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnEnd(ref T state, StatePredicates statePredicates)
			{
				UpdateStatus(statePredicates);
			}

			public override void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			public override void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Clears only the averaging window; Time and Reward keep their totals.
			/// </summary>
			public void Reset()
			{
				myState.TimeSinceReset = 0.0;
				myState.RewardSinceReset = 0.0;
			}

			public bool IsTransient
			{
				get
				{
					return myState.IsTransient;
				}
			}
			public override bool IsDone
			{
				get
				{
					return myState.IsDone;
				}
			}
			public override double CurrentValue
			{
				get
				{
					// Average reward per time unit in the current window, for example 30 / 60 =
					// 0.5. An empty window, such as during warm-up, gives 0 instead of dividing by
					// zero.
					if (myState.TimeSinceReset != 0.0)
					{
						return myState.RewardSinceReset / myState.TimeSinceReset;
					}
					return 0.0;
				}
			}

			public double TotalEvaluationTime
			{
				get
				{
					return myState.Time;
				}
			}
			public double CurrentReward
			{
				get
				{
					return myState.RewardSinceReset;
				}
			}

			public override PropertyRunEvaluatorState CurrentState
			{
				get
				{
					return myState;
				}
				set
				{
					myState = (State)value;
				}
			}
		}

		public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data, Learner<T> learner)
			where T : struct, IState<T>
		{
			// This property has no learner support, so a non-null learner is rejected before the
			// casts of data and settings.
			if (learner != null)
			{
				throw new ArgumentException(default, nameof(learner));
			}
			return new LongRunAverageValueRunEvaluator<T>(network, stateExpressionRefs, jumpExpressionRefs, (LongRunAverageValuePropertyData)data, (LongRunAverageValuePropertySettings)settingsObj);
		}
	}

	/// <summary>
	/// Thrown by the evaluator when a run reaches a deadlock or timelock before it is done.
	/// </summary>
	internal sealed class TimelockException : Exception
	{
		public TimelockException(string message) : base(message) { }
	}
}
