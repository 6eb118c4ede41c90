namespace Pelrifen.Modularity
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ISerializable = Serialization.ISerializable;
	
	/// <summary>
	/// Extension methods to classes related to analysis data sets.
	/// </summary>
	public static class AnalysisDataSetExtensions
	{
		/// <summary>
		/// Merges analysis data sets.
		/// </summary>
		/// <param name="analysisResults">The analysis data sets to merge.</param>
		/// <param name="label">A label for the new analysis data set, or <c>null</c> to not have a label.</param>
		/// <returns>The analysis data set containing the merged results.</returns>
		public static AnalysisDataSet Merge(this IEnumerable<AnalysisDataSet> analysisResults, string label = null)
		{
			// Nothing is returned as-is unless exactly one set is given without a label; otherwise
			// the sets are flattened or wrapped.
			if (analysisResults == null)
			{
				throw new ArgumentNullException(nameof(analysisResults));
			}
			AnalysisDataSet[] arr = analysisResults.ToArray();
			if (arr.Length == 0)
			{
				// An empty input has nothing to merge and yields null rather than an empty set.
				return null;
			}
			if (arr.Length == 1)
			{
				if (string.IsNullOrEmpty(label))
				{
					return arr[0];
				}
				// A single set is relabelled only when it has no name or already carries this
				// name. The copy keeps its results but no longer has a property.
				if (string.IsNullOrEmpty(arr[0].Label ?? arr[0].Property)
				    || (arr[0].Label ?? arr[0].Property) == label)
				{
					return new AnalysisDataSet(label, arr[0].Results, arr[0].DataSets);
				}
			}

			AnalysisDataSet first = arr[0];
			// Sets that share label and property and have no own results add no level, so their
			// children are lifted into one set.
			if (label == null || first.Label == label)
			{
				if (arr.All(ar => ar.Label == first.Label && ar.Property == first.Property
				                  && !ar.Results.Any()))
				{
					return new AnalysisDataSet(
						label ?? string.Empty, null,
						arr.SelectMany(ar => ar.DataSets)
					);
				}
			}
			return new AnalysisDataSet(label ?? string.Empty, null, arr);
		}
	}
}
