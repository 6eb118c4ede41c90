/*
 * Computes a state's importance from per-component lookup tables combined by a target-set formula.
 * Each component has a state set that maps a state to an index, and importanceValues holds one
 * value per such index for each component and literal. Prepare compiles the formula once into a
 * delegate that performs these lookups. GetImportanceValue invokes that delegate with this
 * instance, so the delegate reads the fields at call time. Component state sets are not serialized
 * and must be supplied again when reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	internal static class CompositionalImportanceFunction {
		/// <summary>
		/// Yields the indices of literals owned by component i, plus those owned by no component
		/// (owner -1). For owners {0, -1, 1} and i 0, this yields 0 and 1.
		/// </summary>
		public static IEnumerable<int> GetComponentLiterals(int[] targetSetLiteralOwners, int i) {
			for(int j = 0; j < targetSetLiteralOwners.Length; j++)
				if(targetSetLiteralOwners[j] == i || targetSetLiteralOwners[j] == -1)
					yield return j;
		}
	}

	internal sealed class CompositionalImportanceFunction<T> : ImportanceFunction<T> where T : struct, IState<T> {
		private delegate int ImportanceFunction(ref T state, CompositionalImportanceFunction<T> data);
		private readonly SmallStateSet<T>[] componentStates;
		private readonly Formula targetSetFormula;
		private readonly int targetSetLiteralCount;
		/// <summary>
		/// Indexed as [component][literal][component state index]. A literal's array may be null,
		/// which Serialize records with a presence flag.
		/// </summary>
		private readonly int[][][] importanceValues;
		/// <summary>
		/// For each literal, this is the component whose table gives its value, or -1 when its
		/// value is the sum over all components.
		/// </summary>
		private readonly int[] targetSetLiteralOwners;
		private ImportanceFunction importanceFunction;

		public CompositionalImportanceFunction(SmallStateSet<T>[] componentStates, int targetSetLiteralCount, Formula targetSetFormula, int[] targetSetLiteralOwners, int[][][] importanceValues, int[] levels, int[] splits) : base(levels, splits) {
			if (componentStates == null)
				throw new ArgumentNullException(nameof(componentStates));
			if (targetSetFormula == null)
				throw new ArgumentNullException(nameof(targetSetFormula));
			if (targetSetLiteralOwners == null)
				throw new ArgumentNullException(nameof(targetSetLiteralOwners));
			if (importanceValues == null)
				throw new ArgumentNullException(nameof(importanceValues));

			this.componentStates = componentStates;
			this.targetSetLiteralCount = targetSetLiteralCount;
			this.targetSetFormula = targetSetFormula;
			this.targetSetLiteralOwners = targetSetLiteralOwners;
			this.importanceValues = importanceValues;
		}

		public override void Serialize(BinaryWriter writer) {
			writer.Write((byte)ImportanceFunctionType.Compositional);
			
			base.Serialize(writer);

			writer.Write(targetSetLiteralCount);
			targetSetFormula.Serialize(writer);

			BinarySerializable.Serialize(writer, targetSetLiteralOwners);

			writer.Write(importanceValues.Length);
			foreach (int[][] componentImportanceValues in importanceValues) {
				writer.Write(componentImportanceValues.Length);
				foreach (int[] importanceValuesForState in componentImportanceValues) {
					writer.Write(importanceValuesForState != null);
					if (importanceValuesForState != null)
						BinarySerializable.Serialize(writer, importanceValuesForState);
				}
			}
		}

		/// <summary>
		/// The caller's componentStates must match those used when the function was serialized,
		/// because the stored tables are indexed by their lookup results.
		/// </summary>
		public CompositionalImportanceFunction(BinaryReader reader, SmallStateSet<T>[] componentStates) : base(reader) {
			if (componentStates == null)
				throw new ArgumentNullException(nameof(componentStates));
			this.componentStates = componentStates;

			targetSetLiteralCount = reader.ReadInt32();
			targetSetFormula = Formula.Deserialize(reader);

			targetSetLiteralOwners = BinarySerializable.DeserializeInt32Array(reader);

			importanceValues = new int[reader.ReadInt32()][][];
			for (int i = 0; i < importanceValues.Length; i++) {
				importanceValues[i] = new int[reader.ReadInt32()][];
				for (int s = 0; s < importanceValues[i].Length; s++)
					if (reader.ReadBoolean())
						importanceValues[i][s] = BinarySerializable.DeserializeInt32Array(reader);
			}
		}

		/// <summary>
		/// The new instance shares all arrays and the formula with this one but has no compiled
		/// delegate, so Prepare must be called on it again.
		/// </summary>
		public override Pelrifen.Simulation.ImportanceFunction SetLevelsAndSplits(int[] levels, int[] splits) {
			return new CompositionalImportanceFunction<T>(componentStates, targetSetLiteralCount, targetSetFormula, targetSetLiteralOwners, importanceValues, levels, splits);
		}

		public override void Prepare(Network<T> network) {
			if (network == null)
				throw new ArgumentNullException(nameof(network));

			lock (lockObj) {
				// The lock together with this check compiles the delegate only once, even when
				// Prepare runs on several threads. The network argument is used only for the null
				// check.
				if (importanceFunction == null) {
					var stateRefParam = Expression.Parameter(typeof(T).MakeByRefType(), "state");
					var dataParam = Expression.Parameter(typeof(CompositionalImportanceFunction<T>), "data");

					Expression Lookup(int index, int component) {
						var componentIndex = Expression.Constant(component);
						// Fields are found by name through reflection, so renaming componentStates
						// or importanceValues breaks this at run time.
						var componentState = Expression.Call(Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalImportanceFunction<T>).GetField("componentStates", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)), componentIndex), typeof(SmallStateSet<T>).GetMethod("Lookup", new[] { typeof(T).MakeByRefType() }), stateRefParam);
						return Expression.ArrayAccess(Expression.ArrayAccess(Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalImportanceFunction<T>).GetField("importanceValues", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)), componentIndex), Expression.Constant(index)), componentState);
					}

					importanceFunction = Expression.Lambda<ImportanceFunction>(targetSetFormula.Compile(index => {
						if (targetSetLiteralOwners[index] != -1) return Lookup(index, targetSetLiteralOwners[index]);
						else {
							Expression expression = null;
							for (int i = 0; i < importanceValues.Length; i++) {
								var partialExpression = Lookup(index, i);
								// Uses checked addition, so a sum that overflows int throws
								// OverflowException instead of wrapping. With two components, the
								// expression is component 0's table value plus component 1's.
								expression = expression == null ? partialExpression : Expression.AddChecked(expression, partialExpression);
							}
							return expression;
						}
					}), stateRefParam, dataParam).Compile();
				}
			}
		}
		
		/// <summary>
		/// Requires a prior call to Prepare, which creates the delegate.
		/// </summary>
		public override int GetImportanceValue(ref T state) {
			return importanceFunction(ref state, this);
		}
	}
}
