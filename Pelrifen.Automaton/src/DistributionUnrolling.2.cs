using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// Provides methods to unroll finite continuous probability distribution sampling expressions
	/// and discretisation of certain non-finite continuous  probability distributions.
	/// </summary>
	internal static class DistributionUnrolling
	{
		/// <summary>
		/// Replaces each finite distribution sampling operation by a non-deterministic choice
		/// with a destination per distinct value that the distribution may take.
		/// </summary>
		/// <param name="automaton">The automaton to unroll distributions in.</param>
		/// <param name="ignoreUnsupportedPatterns">Determines whether unsupported sampling expression patterns shall be ignored during
		/// unrolling (if set to <c>true</c>) or if the method is allowed to terminate unsuccessfully (if set to
		/// <c>false</c>).</param>
		/// <param name="errors">The method to invoke when an error occurs.</param>
		/// <returns>An automaton where all finite distribution sampling operations have been unrolled.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="automaton"/> or <paramref name="errors"/>
		/// is <c>null</c>.</exception>
		public static Automaton UnrollFiniteDistributions(this Automaton automaton, bool ignoreUnsupportedPatterns,
			ComponentErrorHandler errors)
		{
			// Both arguments are checked up front because errors is invoked on every failure path
			// below and automaton is read immediately.
			if (automaton == null)
				throw new ArgumentNullException(nameof(automaton));
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));
			// First pass: each location gets an empty copy that is finalized only after its edges
			// are built. Any edge can then be redirected through locationMap, even one leading to
			// a location whose own edges have not been processed yet.
			var pLocations = new Location[automaton.Locations.Length];
			// Maps each original location to its copy; the indexer lookups below throw if a
			// destination targets a location that is not in automaton.Locations.
			var locationMap = new Dictionary<Location, Location>();
			for (int i = 0; i < automaton.Locations.Length; ++i)
			{
				// The copy keeps name, label, source location and comment; time progress,
				// transient values and edges are supplied later by Finalize.
				var location = automaton.Locations[i];
				var pLocation = new Location(location.Name, location.Label, location.SourceLocation, location.Comment);
				pLocations[i] = pLocation;
				locationMap.Add(location, pLocation);
			}
			// Second pass: the edges of each location are rewritten and attached to that
			// location's copy.
			foreach (var location in automaton.Locations)
			{
				// The copy was created in the first pass, so edges built here may already refer to
				// copies of any location.
				var pLocation = locationMap[location];
				// Collects only edges that are completely unrolled; these are the only edges the
				// copied location receives.
				var pEdges = new List<Edge>(location.Edges.Length);
				// Work list of edges still to inspect. An edge with a supported sampling pattern
				// is not kept; the edges replacing it are appended here and inspected again, so an
				// assignment with several samplings is unrolled one sampling per pass until none
				// is left.
				var edgeAgenda = new LinkedList<Edge>(location.Edges);
				while (edgeAgenda.Count != 0)
				{
					// Edges are taken from the front while replacements go to the back, so each
					// original edge and its descendants are handled in breadth-first order.
					var edge = edgeAgenda.First.Value;
					edgeAgenda.RemoveFirst();
					// Set once one sampling pattern of this edge has been replaced; it ends all
					// enclosing loops so the edge itself is not kept.
					var unrolled = false;
					foreach (var destination in edge.Destinations)
					{
						// The assignment index is carried along so that each new destination can
						// swap out exactly this assignment and copy all others unchanged.
						for (int assignmentIndex = 0; assignmentIndex < destination.Assignments.Length; ++assignmentIndex)
						{
							var assignment = destination.Assignments[assignmentIndex];
							// Patterns skipped because ignoreUnsupportedPatterns is set; excluding
							// them lets the search below find the next candidate in the same
							// assignment. The set is rebuilt whenever this edge or one of its
							// replacements is inspected.
							var ignoreSet = new HashSet<Expression>();
							// Loops only to retry after skipping an unsupported pattern; every
							// other path unrolls and breaks, returns null, or breaks out when no
							// candidate remains.
							while (true)
							{
								// Finds the first descendant that IsSamplingPattern accepts and
								// that has not been skipped: a sampling expression, or a floor,
								// ceil, min or max call with one somewhere inside.
								Expression nextSamplExp =
									assignment.Right.Descendants.FirstOrDefault(dsc => IsSamplingPattern(dsc) && !ignoreSet.Contains(dsc));
								if (nextSamplExp != null)
								{
									// target is peeled down to the sampling expression itself,
									// while nextSamplExp keeps the whole matched pattern for
									// skipping and error locations.
									var target = nextSamplExp;
									// first, peek into the innermost parameters of max/min/floor/ceil
									// operators applied to sampling expressions, if any
									bool addFloor = false;
									bool addCeiling = false;
									// Only the outermost call is tested for floor or ceil, so
									// rounding must wrap any min or max clamping. For min(10,
									// floor(X)) the clamping loop stops at the floor call, which
									// is then not a sampling expression and is reported as
									// unsupported.
									var otherCall = target as FunctionCall;
									if (otherCall != null)
									{
										if (otherCall.Function == FunctionSymbol.Floor)
										{
											addFloor = true;
											target = otherCall.Parameters[0];
										}
										else if (otherCall.Function == FunctionSymbol.Ceil)
										{
											addCeiling = true;
											target = otherCall.Parameters[0];
										}
									}
									// Truncation bounds and their source locations, taken from
									// constant arguments of max (lower bound) and min (upper
									// bound). Each can be set only once; a second max or min ends
									// the peeling and leaves a call that is rejected below.
									Rational? lowerBoundValue = null;
									ILocation lowerBoundLocation = null;
									Rational? upperBoundValue = null;
									ILocation upperBoundLocation = null;
									// Peels nested max and min calls from the outside in;
									// floor(max(0, min(10, X))) yields addFloor, lower bound 0,
									// upper bound 10 and target X. The constant may be either
									// argument, and the other argument becomes the new target.
									while (true)
									{
										var otherCall2 = target as FunctionCall;
										if (otherCall2 == null)
											break;
										// Entered only while no lower bound has been found yet, so
										// max(1, max(2, X)) stops at the inner max.
										if (lowerBoundValue == null && otherCall2.Function == FunctionSymbol.Max)
										{
											// The first argument is tried first, so when both
											// arguments are constants the first one is taken as
											// the bound and the second becomes the target.
											var constant = otherCall2.Parameters[0] as NumericValue;
											if (constant != null)
											{
												lowerBoundValue = constant.Value;
												lowerBoundLocation = constant.Location;
												target = otherCall2.Parameters[1];
											}
											else
											{
												constant = otherCall2.Parameters[1] as NumericValue;
												if (constant != null)
												{
													lowerBoundValue = constant.Value;
													lowerBoundLocation = constant.Location;
													target = otherCall2.Parameters[0];
												}
												else
												{
													// Neither argument is a numeric constant, so the
													// call cannot be read as a clamp. target becomes
													// null, which ends the loop on its next pass and
													// makes the pattern unsupported.
													target = null;
												}
											}
										}
										else if (upperBoundValue == null &&
										         otherCall2.Function == FunctionSymbol.Min)
										{
											// Mirrors the max case: a constant argument of min
											// becomes the upper truncation bound.
											var constant = otherCall2.Parameters[0] as NumericValue;
											if (constant != null)
											{
												upperBoundValue = constant.Value;
												upperBoundLocation = constant.Location;
												target = otherCall2.Parameters[1];
											}
											else
											{
												constant = otherCall2.Parameters[1] as NumericValue;
												if (constant != null)
												{
													upperBoundValue = constant.Value;
													upperBoundLocation = constant.Location;
													target = otherCall2.Parameters[0];
												}
												else
												{
													target = null;
												}
											}
										}
										else
										{
											// Any other call, such as floor nested inside the
											// clamps or a repeated max or min, stops the peeling
											// with that call as target.
											break;
										}
									}

									// From here the peeled target selects a branch. The discrete
									// branches accept only a sampling with no floor, ceil, min or
									// max around it; the continuous branch requires floor or ceil
									// and takes optional bounds.
									var samplingExp = target as SamplingExpression;
									// now, test for supported distributions (first, supported by construction and unrolling)
									if (samplingExp == null)
									{
										// sampling expression type not supported
										if (ignoreUnsupportedPatterns)
										{
											// The whole matched pattern is recorded, because the
											// search above compares descendants with the entries
											// of this set.
											ignoreSet.Add(nextSamplExp);
											continue;
										}

										// When peeling set target to null, the error location
										// falls back to the matched pattern.
										errors(string.Empty,
										       "Unsupported sampling expression pattern.",
										       Severity.Error,
										       (target ?? nextSamplExp).Location);
										return null;
									}
									else if (samplingExp.Distribution == ProbabilityDistributionSymbol.DiscreteUniform &&
									         lowerBoundValue == null && upperBoundValue == null && !addFloor && !addCeiling)
									{
										// Discrete uniform over [a, b]: each parameter needs a
										// constant minimum and maximum so that every combination
										// of values can be enumerated.
										var minParam1 = samplingExp.Parameters[0].GetMinimumValue() as NumericValue;
										var maxParam1 = samplingExp.Parameters[0].GetMaximumValue() as NumericValue;
										var minParam2 = samplingExp.Parameters[1].GetMinimumValue() as NumericValue;
										var maxParam2 = samplingExp.Parameters[1].GetMaximumValue() as NumericValue;
										// Unbounded parameters are reported as errors even when
										// ignoreUnsupportedPatterns is set; only unsupported
										// patterns are skipped.
										if (minParam1 == null || maxParam1 == null || minParam2 == null ||
										    maxParam2 == null)
										{
											// Reports at the first parameter whose minimum or
											// maximum could not be determined.
											var param = samplingExp.Parameters[minParam1 == null || maxParam1 == null ? 0 : 1];
											errors(string.Empty,
											       "Cannot unroll probability distribution sampling expressions with unbounded parameters.",
											       Severity.Error,
											       param.Location);
											return null;
										}
										else
										{
											// Enumerates every pair (constant1, constant2) of
											// possible parameter values. Each pair gets its own
											// edge guarded by the parameters having exactly those
											// values, so the number of new edges is the product of
											// the two range sizes.
											for (var constant1 = (long)minParam1.Value;
											     constant1 <= maxParam1.Value;
											     ++constant1)
											{
												for (var constant2 = (long)minParam2.Value;
												     constant2 <= maxParam2.Value;
												     ++constant2)
												{
													// The whole call fails at the first pair with
													// constant2 < constant1, so the largest possible
													// first parameter must not exceed the smallest
													// possible second one. Ranges [0, 5] and [3, 8] fail
													// at the pair (4, 3).
													if (constant2 < constant1)
													{
														errors(string.Empty,
														       "Possible value ranges for parameters to probability distribution sampling expressions must be disjoint.",
														       Severity.Error,
														       samplingExp.Location);
														return null;
													}
													// Capacity is the constant2 - constant1 + 1 new
													// destinations plus the edge's other destinations,
													// capped at int.MaxValue before the cast to int.
													var pDestinations = new List<Destination>(
														(int)Math.Min(int.MaxValue,
														              constant2 - constant1 + edge.Destinations.Length));
													// Parameter locations are reused for the generated
													// constants so that diagnostics on the new guard
													// point at the parameters.
													var p1loc = samplingExp.Parameters[0].Location;
													var p2loc = samplingExp.Parameters[1].Location;
													// The new guard conjoins the original guard with
													// parameter[0] == constant1 and parameter[1] ==
													// constant2. For any state, at most one edge of this
													// enumeration is enabled: the one matching the
													// parameters' actual values.
													var pGuard =
														new CommentedExpression(
															new BooleanAnd(edge.Guard.Expression,
															               new BooleanAnd(
																               new Equal(samplingExp.Parameters[0],
															                             new NumericValue(constant1, p1loc),
															                             p1loc),
																               new Equal(samplingExp.Parameters[1],
															                             new NumericValue(constant2, p2loc),
															                             p2loc),
																               edge.Guard.SourceLocation),
															               edge.Guard.SourceLocation).Optimize(),
															edge.Guard.SourceLocation,
															edge.Guard.Comment);
													// Each of the constant2 - constant1 + 1 values
													// receives an equal share of the destination's
													// probability. For DiscreteUniform(1, 3) with
													// probability p, three destinations with p/3 each
													// assign 1, 2 and 3.
													var pProbability = new CommentedExpression(
														new Division(destination.Probability.Expression,
														             new NumericValue(
															             constant2 - constant1 + 1,
															             destination.Probability.SourceLocation),
														             destination.Probability.SourceLocation).Optimize(),
														destination.Probability.SourceLocation,
														destination.Probability.Comment);
													// One destination per value i. Only the assignment
													// holding the sampling changes, through ReplaceOne
													// substituting i for the sampling expression; the
													// others are copied into a fresh array, so the
													// original destination's array is not modified.
													for (var i = constant1; i <= constant2; ++i)
													{
														var pAssignments = new Assignment[destination.Assignments.Length];
														Array.Copy(destination.Assignments, pAssignments,
														           destination.Assignments.Length);
														// ReplaceOne touches a single occurrence, so further
														// samplings in the same right-hand side survive and
														// are handled when the new edge is inspected.
														pAssignments[assignmentIndex] =
															new Assignment(
																assignment.Left,
																assignment.Right.ReplaceOne(
																	samplingExp,
																	new NumericValue(i, p2loc)),
																assignment.Index,
																assignment.Location,
																destination.Assignments[assignmentIndex].Comment);
														// All value destinations keep the original target;
														// it is redirected to the copied location only when
														// the edge is finally kept.
														pDestinations.Add(new Destination(destination.TargetNode,
														                                  pProbability,
														                                  pAssignments,
														                                  destination.SourceLocation,
														                                  destination.Comment));
													}
													// The edge's other destinations are kept unchanged,
													// so their share of the probability mass is
													// preserved.
													foreach (var originalDest in edge.Destinations)
														if (originalDest != destination)
															pDestinations.Add(originalDest);
													// The replacement edge goes to the end of the
													// agenda, where any sampling still in it, including
													// later ones in the same assignment, is unrolled in
													// turn.
													edgeAgenda.AddLast(
														new Edge(edge.Label,
														         edge.Rate,
														         pGuard,
														         pDestinations.ToArray(),
														         edge.SourceLocation,
														         edge.Comment));
												}
											}
										}
									}
									else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Bernoulli &&
									         lowerBoundValue == null &&
									         upperBoundValue == null && !addFloor &&
									         !addCeiling)
									{
										// Bernoulli(q) needs no enumeration of parameters, and the
										// guard stays unchanged. The matching destination splits
										// into one assigning 0 with probability p·(1 − q) and one
										// assigning 1 with probability p·q, where q stays an
										// expression and may depend on state.
										var pDestinations = new List<Destination>(edge.Destinations.Length + 1);
										// Destinations other than the matching one are copied over
										// in their original order; the matching one is replaced in
										// place by its two outcomes.
										foreach (var dest in edge.Destinations)
											if (dest == destination)
											{
												var left = new Assignment[destination.Assignments.Length];
												Array.Copy(destination.Assignments, left,
												           destination.Assignments.Length);
												left[assignmentIndex] = new Assignment(assignment.Left,
												                                       assignment.Right.ReplaceOne(
													                                       samplingExp,
													                                       new NumericValue(0,
													                                                        samplingExp
														                                                        .Location)),
												                                       assignment.Index,
												                                       assignment.Location,
												                                       assignment.Comment);
												// Weight of outcome 0: the destination's probability
												// times 1 − q; unlike the other branches, it is not
												// optimized.
												var prob1 =
													new CommentedExpression(
														new Multiplication(
															destination.Probability.Expression,
															new Subtraction(
																new NumericValue(1,
																                 samplingExp.Location),
																samplingExp.Parameters[0],
																samplingExp.Location), null),
														null,
														destination.Probability.Comment);
												pDestinations.Add(new Destination(destination.TargetNode,
												                                  prob1,
												                                  left,
												                                  destination.SourceLocation,
												                                  destination.Comment));
												var right = new Assignment[destination.Assignments.Length];
												Array.Copy(destination.Assignments, right,
												           destination.Assignments.Length);
												right[assignmentIndex] = new Assignment(assignment.Left,
												                                        assignment.Right.ReplaceOne(
													                                        samplingExp,
													                                        new NumericValue(1,
													                                                         samplingExp
														                                                         .Location)),
												                                        assignment.Index,
												                                        assignment.Location,
												                                        assignment.Comment);
												// Weight of outcome 1: the destination's probability
												// times q.
												var prob2 =
													new CommentedExpression(
														new Multiplication(
															destination.Probability.Expression,
															samplingExp.Parameters[0],
															null),
														null,
														destination.Probability.Comment);
												pDestinations.Add(new Destination(destination.TargetNode,
												                                  prob2,
												                                  right,
												                                  destination.SourceLocation,
												                                  destination.Comment));
											}
											else
												pDestinations.Add(dest);
										// Capacity was the original count plus one, since exactly
										// one destination became two.
										edgeAgenda.AddLast(
											new Edge(edge.Label,
											         edge.Rate,
											         edge.Guard,
											         pDestinations.ToArray(),
											         edge.SourceLocation,
											         edge.Comment));
									}
									else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Binomial &&
									         lowerBoundValue == null &&
									         upperBoundValue == null && !addFloor &&
									         !addCeiling)
									{
										// Binomial(q, n): only the second parameter, the trial
										// count n, needs constant bounds; the first stays symbolic
										// in the weights.
										var loc1 = samplingExp.Parameters[0].Location;
										var loc2 = samplingExp.Parameters[1].Location;
										var minParam2 = samplingExp.Parameters[1].GetMinimumValue() as NumericValue;
										var maxParam2 = samplingExp.Parameters[1].GetMaximumValue() as NumericValue;
										if (minParam2 == null || maxParam2 == null)
										{
											errors(string.Empty,
											       "Cannot unroll probability distribution sampling expressions with unbounded parameters.",
											       Severity.Error,
											       loc2);
											return null;
										}
										else
										{
											// One edge per possible n, guarded by parameter[1] ==
											// n, with n + 1 destinations for the outcomes k = 0 …
											// n.
											for (var n = (long)minParam2.Value; n <= maxParam2.Value; ++n)
											{
												var pDestinations = new List<Destination>((int)Math.Min(int.MaxValue, n + edge.Destinations.Length));
												// With n fixed by the guard, the weights below use n
												// as a constant while q remains an expression.
												var pGuard = new CommentedExpression(
													new BooleanAnd(edge.Guard.Expression,
													               new Equal(samplingExp.Parameters[1],
													                         new NumericValue(n, loc2), loc2),
													               edge.Guard.SourceLocation).Optimize(),
													edge.Guard.SourceLocation,
													edge.Guard.Comment);
												// The weight of outcome k is p · Choose(n, k) · q^k
												// · (1 − q)^(n − k); for n = 2 the three weights are
												// (1 − q)², 2q(1 − q) and q², which sum to 1.
												for (long k = 0; k <= n; ++k)
												{
													// q^k is built as a Pow call so that a
													// state-dependent q is evaluated wherever the weight
													// is used.
													var choose = new FunctionCall(FunctionSymbol.Pow,
													                              new Expression[]
													                              {
														                              samplingExp.Parameters[0],
														                              new NumericValue(k, loc2)
													                              },
													                              samplingExp.Location);
													var invChoose = new FunctionCall(FunctionSymbol.Pow,
													                                 new Expression[]
													                                 {
														                                 new Subtraction(
															                                 new NumericValue(1, loc1),
															                                 samplingExp.Parameters[0],
															                                 loc1),
														                                 new NumericValue(n - k, loc2)
													                                 },
													                                 samplingExp.Location);
													// The products are optimized once per outcome, which
													// folds constant factors when q is itself a
													// constant.
													var pProbability = new CommentedExpression(
														new Multiplication(destination.Probability.Expression,
														                   new Multiplication(
															                   new NumericValue(
																               Utilities.Choose(n, k), loc2),
															                   new Multiplication(
																               choose,
																               invChoose,
																               samplingExp.Location),
															                   samplingExp.Location),
														                   samplingExp.Location).Optimize(),
														destination.Probability.SourceLocation,
														destination.Probability.Comment);
													var pAssignments =
														new Assignment[destination.Assignments.Length];
													Array.Copy(destination.Assignments, pAssignments,
													           destination.Assignments.Length);
													pAssignments[assignmentIndex] = new Assignment(assignment.Left,
													                                               assignment.Right
														                                               .ReplaceOne(
															                                               samplingExp,
															                                               new
																                                               NumericValue(
																                                               k,
																                                               loc2)),
													                                               assignment.Index,
													                                               assignment.Location,
													                                               assignment.Comment);
													pDestinations.Add(new Destination(destination.TargetNode,
													                                  pProbability,
													                                  pAssignments,
													                                  destination.SourceLocation,
													                                  destination.Comment));
												}
												// Outcome destinations come first, followed by the
												// edge's other destinations unchanged.
												foreach (var originalDest in edge.Destinations)
													if (originalDest != destination)
														pDestinations.Add(originalDest);
												edgeAgenda.AddLast(
													new Edge(edge.Label,
													         edge.Rate,
													         pGuard,
													         pDestinations.ToArray(),
													         edge.SourceLocation,
													         edge.Comment));
											}
										}
									}
									else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Hypergeometric &&
									         lowerBoundValue == null &&
									         upperBoundValue == null && !addFloor &&
									         !addCeiling)
									{
										// Hypergeometric with parameters big_n, n and k in that
										// order; all three need constant bounds, and one edge is
										// built per combination of their values.
										var loc1 = samplingExp.Parameters[0].Location;
										var loc2 = samplingExp.Parameters[1].Location;
										var loc3 = samplingExp.Parameters[2].Location;
										var minParam1 = samplingExp.Parameters[0].GetMinimumValue() as NumericValue;
										var maxParam1 = samplingExp.Parameters[0].GetMaximumValue() as NumericValue;
										var minParam2 = samplingExp.Parameters[1].GetMinimumValue() as NumericValue;
										var maxParam2 = samplingExp.Parameters[1].GetMaximumValue() as NumericValue;
										var minParam3 = samplingExp.Parameters[2].GetMinimumValue() as NumericValue;
										var maxParam3 = samplingExp.Parameters[2].GetMaximumValue() as NumericValue;
										// All six bounds are required, but the error is always
										// reported at the second parameter's location.
										if (minParam1 == null || maxParam1 == null || minParam2 == null ||
										    maxParam2 == null || minParam3 == null || maxParam3 == null)
										{
											errors(string.Empty,
											       "Cannot unroll probability distribution sampling expressions with unbounded parameters.",
											       Severity.Error,
											       loc2);
											return null;
										}
										else
										{
											// Three nested ranges multiply: the edge count is the
											// product of the three range sizes.
											for (var big_n = (long)minParam1.Value;
											     big_n <= maxParam1.Value;
											     ++big_n)
											{
												for (var n = (long)minParam2.Value; n <= maxParam2.Value; ++n)
												{
													for (var k = (long)minParam3.Value;
													     k <= maxParam3.Value;
													     ++k)
													{
														var pDestinations = new List<Destination>();
														// The guard fixes all three parameters to this
														// combination, built as nested conjunctions and
														// optimized once.
														Expression guard = new BooleanAnd(edge.Guard.Expression,
														                                  new Equal(
															                                  samplingExp.Parameters[0],
															                                  new NumericValue(big_n,
															                                                   loc1), loc1),
														                                  edge.Guard.SourceLocation);
														guard = new BooleanAnd(guard, new Equal(
															                       samplingExp.Parameters[1],
															                       new NumericValue(n, loc2), loc2),
														                       guard.Location);
														guard = new BooleanAnd(guard, new Equal(
															                       samplingExp.Parameters[2],
															                       new NumericValue(k, loc3), loc3),
														                       guard.Location);
														var pGuard = new CommentedExpression(guard.Optimize(),
														                                     edge.Guard.SourceLocation,
														                                     edge.Guard.Comment);
														// Choose(big_n, k) is the denominator shared by all
														// outcomes of this combination.
														var bigBigDeterministicStuff = new
															NumericValue(
															Utilities.Choose(big_n, k),
															samplingExp.Location);
														// Outcomes m run from max(0, k + n − big_n) to
														// min(k, n), each weighted Choose(n, m) ·
														// Choose(big_n − n, k − m) / Choose(big_n, k). For
														// big_n = 5, n = 2 and k = 3, m = 0, 1, 2 get 1/10,
														// 6/10 and 3/10.
														for (var m =
															Math.Max(0, k + n - big_n);
														     m <= Math.Min(k, n);
														     ++m)
														{
															var littleBigDeterministicStuff =
																new
																	NumericValue(
																		Utilities
																			.Choose(
																				n,
																				m),
																		samplingExp
																			.Location);
															var littleLittleDeterministicStuff =
																new
																	NumericValue(
																		Utilities
																			.Choose(big_n
																			        - n,
																			        k
																			        - m),
																		samplingExp
																			.Location);
															// The original destination probability multiplies
															// the constant ratio, and optimization folds the
															// constants.
															var pProbability = new CommentedExpression(new Multiplication(destination.Probability.Expression,
															                                                               new Division(
																                                                               new Multiplication(
																	                                                               littleBigDeterministicStuff,
																	                                                               littleLittleDeterministicStuff,
																	                                                               samplingExp
																		                                                               .Location),
																                                                               bigBigDeterministicStuff,
																                                                               samplingExp
																	                                                               .Location),
															                                                               samplingExp
																                                                               .Location).Optimize(),
															                                                   destination.Probability.SourceLocation,
															                                                   destination.Probability.Comment);

															var pAssignments =
																new Assignment[
																	destination
																		.Assignments
																		.Length];
															Array.Copy(
																destination
																	.Assignments,
																pAssignments,
																destination
																	.Assignments
																	.Length);
															// The outcome m is substituted for the sampling,
															// with the sampling's own location.
															pAssignments[
																	assignmentIndex]
																= new
																	Assignment(
																		assignment
																			.Left,
																		assignment
																			.Right.ReplaceOne
																				(samplingExp, new NumericValue(m, samplingExp.Location)),
																		assignment
																			.Index,
																		assignment
																			.Location,
																		assignment
																			.Comment);

															pDestinations.Add(
																new Destination(
																	destination
																		.TargetNode,
																	pProbability,
																	pAssignments,
																	destination
																		.SourceLocation,
																	destination
																		.Comment));
														}

														foreach (var originalDest in edge.Destinations)
														{
															if (originalDest != destination)
																pDestinations.Add(originalDest);
														}

														// Each combination's edge carries all of its outcome
														// destinations plus the untouched others.
														edgeAgenda.AddLast(
															new Edge(edge.Label,
															         edge.Rate,
															         pGuard,
															         pDestinations.ToArray(),
															         edge.SourceLocation,
															         edge.Comment));
													}
												}
											}
										}
									}
									else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Zipf &&
									         lowerBoundValue == null &&
									         upperBoundValue == null && !addFloor && !addCeiling)
									{
										// Zipf(s, N): the exponent s must simplify to a constant
										// because the normalising harmonic number is computed
										// numerically; N needs constant bounds and is enumerated.
										var loc1 = samplingExp.Parameters[0].Location;
										var loc2 = samplingExp.Parameters[1].Location;
										// Optimize is used instead of minimum and maximum, so s
										// must fold to one value and cannot merely be bounded.
										var constant1 = samplingExp.Parameters[0].Optimize() as NumericValue;
										if (constant1 == null)
										{
											errors(string.Empty,
											       "Cannot determine the concrete value for the exponent value s to unroll a Zipf distribution sampling expression.",
											       Severity.Error,
											       loc1);
											return null;
										}
										var param1 = (double) constant1.Value;
										var minParam2 = samplingExp.Parameters[1].GetMinimumValue() as NumericValue;
										var maxParam2 = samplingExp.Parameters[1].GetMaximumValue() as NumericValue;
										if (minParam2 == null || maxParam2 == null)
										{
											errors(string.Empty,
											       "Cannot unroll probability distribution sampling expressions with unbounded parameters.",
											       Severity.Error,
											       loc2);
											return null;
										}
										else
										{
											// This is a hint, not an error: the normaliser is a
											// double converted to Rational, so the weights are
											// approximate.
											errors(string.Empty,
											       "Unrolling a Zipf distribution sampling expression. Results will likely be affected by floating-point errors.",
											       Severity.MessageHint,
											       samplingExp.Location);
											// One edge per possible N, guarded by parameter[1] ==
											// N, with destinations for the values 1 … N.
											for (var N = (long) minParam2.Value; N <= maxParam2.Value; ++N)
											{
												var pDestinations =
													new List<Destination>((int) Math.Min(int.MaxValue,
													                                     N +
													                                     edge.Destinations.Length));
												var pGuard =
													new CommentedExpression(
														new BooleanAnd(edge.Guard.Expression,
														               new Equal(samplingExp.Parameters[1],
														                         new NumericValue(N, loc2), loc2),
														               edge.Guard.SourceLocation).Optimize(),
														edge.Guard.SourceLocation,
														edge.Guard.Comment);
												// GeneralHarmonic takes an int, so any possible N
												// outside int range aborts the whole call before
												// that N's edge is built.
												if (N > int.MaxValue || N < int.MinValue)
												{
													errors(string.Empty,
													       "A possible value for the number of elements N is too large to unroll a Zipf distribution sampling expression.",
													       Severity.Error,
													       loc2);
													return null;
												}
												// MathNet's GeneralHarmonic(N, s) is the sum of
												// 1/i^s for i = 1 … N, the normaliser of the Zipf
												// weights.
												var harmonic =
													new Rational(
														MathNet.Numerics.SpecialFunctions.GeneralHarmonic((int) N,
														                                                  param1));
												// Value i gets weight p / (i^s · H). With s = 1 and
												// N = 2, H = 1.5, giving weights 2/3 and 1/3. The
												// power stays symbolic in the exponent expression,
												// while H is a constant.
												for (var i = 1; i <= N; ++i)
												{
													var pow = new FunctionCall(FunctionSymbol.Pow,
													                           new Expression[]
													                           {
														                           new NumericValue(i, loc2),
														                           samplingExp.Parameters[0]
													                           }, samplingExp.Location);
													var quotient = new Division(new NumericValue(1, samplingExp.Location),
													                            new Multiplication(pow,
													                                               new NumericValue(
														                                               harmonic, loc2),
													                                               pow.Location),
													                            samplingExp.Location);
													var pProbability = new CommentedExpression(
														new Multiplication(destination.Probability.Expression,
														                   quotient, samplingExp.Location)
															.Optimize(),
														destination.Probability.SourceLocation,
														destination.Probability.Comment);
													var pAssignments =
														new Assignment[destination.Assignments.Length];
													Array.Copy(destination.Assignments, pAssignments,
													           destination.Assignments.Length);
													pAssignments[assignmentIndex] = new Assignment(assignment.Left,
													                                               assignment.Right
														                                               .ReplaceOne(
															                                               samplingExp,
															                                               new
																                                               NumericValue(i,
																                                                            loc2)),
													                                               assignment.Index,
													                                               assignment.Location,
													                                               assignment.Comment);
													pDestinations.Add(new Destination(destination.TargetNode,
													                                  pProbability,
													                                  pAssignments,
													                                  destination.SourceLocation,
													                                  destination.Comment));
												}
												foreach (var originalDest in edge.Destinations)
													if (originalDest != destination)
														pDestinations.Add(originalDest);
												edgeAgenda.AddLast(
													new Edge(edge.Label,
													         edge.Rate,
													         pGuard,
													         pDestinations.ToArray(),
													         edge.SourceLocation,
													         edge.Comment));
											}
										}
									}
									else if (!samplingExp.Distribution.IsDiscrete &&
									         (addFloor || addCeiling))
									{
										// here, we take each continuous distribution's CDF, sample it for each step of
										// size 1, calculates the distance, and finally multiplies a choice that goes through
										// the rounded values with the probabilities
										// we assume all parameters are constant because we can't compute CDF of distributions
										// with variable parameters
										var parameters = new double[samplingExp.Parameters.Length];
										// The CDF is evaluated numerically here, so every
										// parameter must reduce to a constant; the call fails at
										// the first one that does not.
										for (var i = 0; i < samplingExp.Parameters.Length; ++i)
										{
											var param = samplingExp.Parameters[i].Optimize() as NumericValue;
											if (param == null)
											{
												errors(string.Empty,
												       "Cannot determine the concrete value for a parameter to unroll a discretised sampling expression.",
												       Severity.Error,
												       samplingExp.Parameters[i].Location);
												return null;
											}
											// Parameters keep their positional meaning per
											// distribution; each case below reads only the indices
											// it needs.
											parameters[i] = (double) param.Value;
										}

										// Each case picks the CDF and fixes which bounds it needs.
										// Normal, Cauchy, Laplace and Student's t need both a max
										// and a min bound. The others need an upper bound of at
										// least 0, and a missing or negative lower bound is raised
										// to 0, or for Pareto to its scale. A case whose bound
										// condition fails falls through to the final else.
										Func<double, double> cdf;
										if (samplingExp.Distribution == ProbabilityDistributionSymbol.Normal &&
										    lowerBoundValue != null && upperBoundValue != null)
										{
											// Parameters are validated before the CDF closure is
											// built, because MathNet would reject them only when
											// the CDF is called.
											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The standard deviation parameter σ of a normal distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											// The closure captures the parameters array; it is
											// evaluated only in the offset loop below.
											cdf = x => MathNet.Numerics.Distributions.Normal.CDF(parameters[0],
											                                                     parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.LogNormal &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The shape parameter σ of a log-normal distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											// Raising the lower bound to 0 also covers a floor or
											// ceil pattern with only a min clamp, such as
											// floor(min(5, X)).
											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.LogNormal.CDF(parameters[0],
											                                                        parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Cauchy &&
										         lowerBoundValue != null &&
										         upperBoundValue != null)
										{
											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter γ of a Cauchy distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											cdf = x => MathNet.Numerics.Distributions.Cauchy.CDF(parameters[0],
											                                                     parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Chi &&
										         upperBoundValue != null && upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The degrees-of-freedom parameter k of a chi distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.Chi.CDF(parameters[0], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.ChiSquared &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The degrees-of-freedom parameter k of a chi-squared distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.ChiSquared.CDF(parameters[0], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Erlang &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											// Erlang also requires an integral shape, because the
											// CDF is called with the shape cast to int.
											if (parameters[0] <= 0 ||
											    (int) parameters[0] != parameters[0])
											{
												errors(string.Empty,
												       "The shape parameter k of an Erlang distribution must be a positive integer.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.Erlang.CDF((int) parameters[0],
											                                                     parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Exponential
										         && upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The rate parameter λ of an exponential distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x =>
												      MathNet.Numerics.Distributions.Exponential.CDF(parameters[0], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.FisherSnedecor
										         && upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The degrees-of-freedom parameters of a Fisher-Snedecor distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The degrees-of-freedom parameters of a Fisher-Snedecor distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x =>
												      MathNet.Numerics.Distributions.FisherSnedecor.CDF(parameters[0],
											                                                         parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Gamma &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The shape parameter α of a gamma distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The rate parameter β of a gamma distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.Gamma.CDF(parameters[0],
											                                                    parameters[1], x);
										}
										else if (samplingExp.Distribution ==
										         ProbabilityDistributionSymbol.InverseGamma &&
										         upperBoundValue != null && upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The shape parameter α of a gamma distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter β of a gamma distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x =>
												      MathNet.Numerics.Distributions.InverseGamma.CDF(parameters[0],
											                                                      parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Laplace &&
										         lowerBoundValue != null &&
										         upperBoundValue != null)
										{
											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter b of a Laplace distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											cdf = x => MathNet.Numerics.Distributions.Laplace.CDF(parameters[0],
											                                                      parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Pareto &&
										         upperBoundValue != null && upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter of a Pareto distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The shape parameter α of a Pareto distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											// Values below the Pareto scale carry no mass, so the
											// lower bound is raised to it; a non-integral result
											// is then rounded by the floor or ceil rule below.
											if (lowerBoundValue == null || (double)lowerBoundValue.Value < parameters[0])
												lowerBoundValue = new Rational(parameters[0]);
											cdf = x => MathNet.Numerics.Distributions.Pareto.CDF(parameters[0],
											                                                     parameters[1], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Rayleigh &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter σ of a Rayleigh distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.Rayleigh.CDF(parameters[0], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.StudentT &&
										         lowerBoundValue != null &&
										         upperBoundValue != null)
										{
											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter σ of a Student's t-distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											if (parameters[2] <= 0)
											{
												errors(string.Empty,
												       "The degrees-of-freedom parameter ν of a Student's t-distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[2].Location);
												return null;
											}

											cdf = x => MathNet.Numerics.Distributions.StudentT.CDF(parameters[0],
											                                                       parameters[1],
											                                                       parameters[2], x);
										}
										else if (samplingExp.Distribution == ProbabilityDistributionSymbol.Weibull &&
										         upperBoundValue != null &&
										         upperBoundValue.Value >= 0)
										{
											if (parameters[0] <= 0)
											{
												errors(string.Empty,
												       "The shape parameter k of a Weibull distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[0].Location);
												return null;
											}

											if (parameters[1] <= 0)
											{
												errors(string.Empty,
												       "The scale parameter λ of a Weibull distribution must be positive.",
												       Severity.Error,
												       samplingExp.Parameters[1].Location);
												return null;
											}

											if (lowerBoundValue == null || lowerBoundValue.Value < 0)
												lowerBoundValue = 0;
											cdf = x => MathNet.Numerics.Distributions.Weibull.CDF(parameters[0],
											                                                      parameters[1], x);
										}
										else
										{
											// cdf == null, ignore
											if (ignoreUnsupportedPatterns)
											{
												ignoreSet.Add(nextSamplExp);
												// Returns to the search with this pattern excluded,
												// so the next candidate in the assignment is tried.
												continue;
											}

											// Reports the distribution's name, since the pattern
											// shape was valid but the distribution or its bound
											// requirements were not.
											errors(string.Empty, "Unsupported sampling expression pattern with distribution \"" + samplingExp.Distribution.Name + "\".",
											       Severity.Error,
											       samplingExp.Location);
											return null;
										}

										// Both bounds are set at this point: the real-line cases
										// require them, and the others supply a default lower
										// bound.
										if (lowerBoundValue.Value > upperBoundValue.Value)
										{
											errors(string.Empty,
											       "The lower truncation bound must be smaller than or equal to the upper truncation bound when unrolling a discretised sampling expression.",
											       Severity.Error,
											       upperBoundLocation);
											return null;
										}

										// These limits keep both bounds, and therefore minVal,
										// maxVal and the list capacity maxVal − minVal +
										// edge.Destinations.Length, inside int range before the
										// conversions below.
										if (lowerBoundValue.Value <
										    -536870912 + edge.Destinations.Length + 1)
										{
											errors(string.Empty,
											       "The lower truncation bound is too small to unroll a discretised sampling expression.",
											       Severity.Error,
											       lowerBoundLocation);
											return null;
										}

										if (upperBoundValue.Value >
										    536870911 - edge.Destinations.Length - 1)
										{
											errors(string.Empty,
											       "The upper truncation bound is too large to unroll a discretised sampling expression.",
											       Severity.Error,
											       upperBoundLocation);
											return null;
										}

										// The hint is issued once per unrolled sampling, not once
										// per call.
										errors(string.Empty,
										       "Unrolling a discretised continuous distribution sampling expression. Results will likely be affected by floating-point errors.",
										       Severity.MessageHint,
										       samplingExp.Location);


										// Integral bounds are kept as they are; others round in
										// the pattern's direction. floor(max(0.5, min(3.7, X)))
										// enumerates 0 … 3, and the ceil form enumerates 1 … 4.
										var minVal = lowerBoundValue.Value.IsInteger
											             ? (int)lowerBoundValue.Value
											             : addCeiling
												               ? (int)Math.Ceiling((double)lowerBoundValue.Value)
												               : (int)Math.Floor((double)lowerBoundValue.Value);
										var maxVal = upperBoundValue.Value.IsInteger
											             ? (int)upperBoundValue.Value
											             : addCeiling
												               ? (int)Math.Ceiling((double)upperBoundValue.Value)
												               : (int)Math.Floor((double)upperBoundValue.Value);

										// Capacity is maxVal − minVal + 1 new values plus the
										// edge's other destinations.
										var pDestinations =
											new List<Destination>(maxVal - minVal + edge.Destinations.Length);
										for (var i = minVal; i <= maxVal; ++i)
										{
											// Mass of value i: under floor, X in [i, i + 1) rounds
											// to i, giving cdf(i + 1) − cdf(i); under ceil the
											// window shifts to (i − 1, i]. The lowest value also
											// takes all mass below its window and the highest all
											// mass above, matching the clamping, so the weights
											// sum to 1.
											double offset;
											// A single possible value takes all the mass. Floor of
											// Exponential(1) clamped to [0, 2] gives about 0.632,
											// 0.233 and 0.135 for 0, 1 and 2.
											if (minVal == maxVal)
												offset = 1.0;
											else if (i == minVal)
												offset = cdf(i + 1 - (addCeiling ? 1 : 0));
											else if (i == maxVal)
												offset = 1.0 - cdf(i - (addCeiling ? 1 : 0));
											else
												offset = cdf(i + 1 - (addCeiling ? 1 : 0)) -
												         cdf(i - (addCeiling ? 1 : 0));
											// Values whose window has zero mass, or negative mass
											// from rounding, get no destination.
											if (offset <= 0.0)
												continue;
											// The weight is a Rational converted from the double
											// offset, so it carries floating-point error.
											var prob = new CommentedExpression(
												new Multiplication(destination.Probability.Expression,
												                   new NumericValue(new Rational(offset),
												                                    samplingExp.Location),
												                   samplingExp.Location),
												destination.Probability.SourceLocation,
												destination.Probability.Comment);
											// As in the discrete branches, only the sampling's
											// assignment is rewritten, now with the integer i.
											var assigns = new Assignment[destination.Assignments.Length];
											Array.Copy(destination.Assignments, assigns,
											           destination.Assignments
												                      .Length);
											assigns[assignmentIndex] = new Assignment(assignment.Left,
											                                          assignment.Right
												                                          .ReplaceOne(samplingExp,
													                                                 new
														                                                 NumericValue(
														                                                 i,
														                                                 samplingExp
															                                                 .Location)),
											                                          assignment.Index,
											                                          assignment.Location,
											                                          assignment.Comment);
											pDestinations.Add(new Destination(destination.TargetNode, prob,
											                                  assigns,
											                                  destination.SourceLocation,
											                                  destination.Comment));
										}

										// The edge's other destinations follow unchanged.
										foreach (var originalDest in edge.Destinations)
											if (originalDest != destination)
												pDestinations.Add(originalDest);

										// The guard is kept as it is because every parameter was
										// required to be constant, so no parameter split is
										// needed.
										edgeAgenda.AddLast(
											new Edge(edge.Label,
											         edge.Rate,
											         edge.Guard,
											         pDestinations.ToArray(),
											         edge.SourceLocation,
											         edge.Comment));
									}
									else
									{
										// Reached for discrete distributions wrapped in floor,
										// ceil, min or max, for continuous ones without floor or
										// ceil, and for discrete kinds without a branch above.
										if (ignoreUnsupportedPatterns)
										{
											ignoreSet.Add(nextSamplExp);
											continue;
										}

										errors(string.Empty,
										       "Unsupported sampling expression pattern with distribution \"" + samplingExp.Distribution.Name + "\".",
										       Severity.Error,
										       samplingExp.Location);
										return null;
									}
									// The edge now lives on only through its replacements on the
									// agenda; the breaks below leave every enclosing loop.
									unrolled = true;
									break;
								}
								// No candidate, or only skipped ones, remains in this assignment;
								// the search moves on to the next assignment.
								break;
							}
							if (unrolled)
								break;
						}
						if (unrolled)
							break;
					}
					// An unrolled edge is discarded; only its replacements, once free of supported
					// samplings, reach pEdges.
					if (unrolled)
						continue;

					// update edge with updated destinations that point to new locations
					var updatedDestinations = Array.ConvertAll(edge.Destinations, dest =>
					                                                              new Destination(
						                                                              locationMap[dest.TargetNode],
						                                                              dest.Probability,
						                                                              dest.Assignments,
						                                                              dest.SourceLocation,
						                                                              dest.Comment)
					                                          );

					// The destinations were just redirected to the copied locations; label, rate,
					// guard and comments carry over unchanged, and skipped patterns stay in the
					// assignments.
					var pEdge = new Edge(edge.Label,
					                     edge.Rate,
					                     edge.Guard,
					                     updatedDestinations,
					                     edge.SourceLocation,
					                     edge.Comment);
					// Kept edges keep the agenda order, so unrolled replacements appear after the
					// location's untouched edges that preceded them on the agenda.
					pEdges.Add(pEdge);
				}

				// Each copy is finalized once, with the original's time progress and transient
				// values and the rewritten edges.
				pLocation.Finalize(location.TimeProgress, location.TransientValues, pEdges.ToArray());
			}

			// The result shares variables, initial-state restriction and functions with the input;
			// only locations and edges are new, and initial locations are mapped to their copies.
			return new Automaton(automaton.Name,
			                     automaton.Variables,
			                     automaton.InitialStatesRestriction,
			                     pLocations,
			                     automaton.InitialLocations.SelectArray(il => locationMap[il]),
			                     automaton.Functions,
			                     automaton.SourceLocation,
			                     automaton.Comment);
		}

		/// <summary>
		/// Unrolls a sampling expression and adds new assignment results to edge agenda for further
		/// analysis.
		/// </summary>
		/// <param name="edge">Contains possible uniform distribution sampling expression.</param>
		/// <param name="destination">Contains possible uniform distribution sampling expression.</param>
		/// <param name="assignment">Contains a possible sampling expression.</param>
		/// <param name="assignmentIndex">Index of assignment in <paramref name="destination"/>.</param>
		/// <param name="se">An existing sampling expression.</param>
		/// <param name="edgeAgenda">List to hold pending expressions to search for sampling expressions
		/// and assignment conditions that represent unrolled edges.</param>
		/// <param name="errors">The method to invoke when an error occurs.</param>
		/// <returns>True if function semantics are understood (not if <paramref name="se"/> is found
		/// in <paramref name="edge"/>), false otherwise.</returns>
		private static bool Unroll(Edge edge, Destination destination, Assignment assignment,
			int assignmentIndex, SamplingExpression se,
			LinkedList<Edge> edgeAgenda, ComponentErrorHandler errors)
		{
			// Same enumeration as the discrete uniform branch of UnrollFiniteDistributions: both
			// parameters need a constant minimum and maximum.
			var minParam1 = se.Parameters[0].GetMinimumValue() as NumericValue;
			var maxParam1 = se.Parameters[0].GetMaximumValue() as NumericValue;
			var minParam2 = se.Parameters[1].GetMinimumValue() as NumericValue;
			var maxParam2 = se.Parameters[1].GetMaximumValue() as NumericValue;
			if (minParam1 == null || maxParam1 == null || minParam2 == null || maxParam2 == null)
			{
				// The error points at the first parameter whose bounds are missing.
				var param = se.Parameters[minParam1 == null || maxParam1 == null ? 0 : 1];
				errors(string.Empty,
				       "Cannot unroll probability distribution sampling expressions with unbounded parameters.",
				       Severity.Error,
				       param.Location);
				return false;
			}
			// One agenda edge per pair of possible parameter values; the edge count is the product
			// of the range sizes.
			for (var constant1 = (long) minParam1.Value; constant1 <= maxParam1.Value; ++constant1)
			{
				for (var constant2 = (long) minParam2.Value; constant2 <= maxParam2.Value; ++constant2)
				{
					// Returns false after reporting; edges already appended to edgeAgenda for
					// earlier pairs stay there.
					if (constant2 < constant1)
					{
						errors(string.Empty,
						       "Possible value ranges for parameters to probability distribution sampling expressions must be disjoint.",
						       Severity.Error,
						       se.Location);
						return false;
					}

					// Capacity is the new value destinations plus the edge's other destinations,
					// capped before the cast to int.
					var pDestinations = new List<Destination>((int)Math.Min(int.MaxValue, constant2 - constant1 + edge.Destinations.Length));
					var p1loc = se.Parameters[0].Location;
					var p2loc = se.Parameters[1].Location;
					// The guard pins both parameters to this pair, so for a given state only one
					// pair's edge is enabled.
					var pGuard =
						new CommentedExpression(
							new BooleanAnd(edge.Guard.Expression,
							               new BooleanAnd(new Equal(se.Parameters[0], new NumericValue(constant1, p1loc), p1loc),
							                              new Equal(se.Parameters[1], new NumericValue(constant2, p2loc), p2loc),
							                              edge.Guard.SourceLocation), edge.Guard.SourceLocation).Optimize(),
							edge.Guard.SourceLocation, edge.Guard.Comment);
					// Every value receives the share 1/(constant2 − constant1 + 1) of the
					// destination's probability.
					var pProbability = new CommentedExpression(
						new Division(destination.Probability.Expression,
						             new NumericValue(constant2 - constant1 + 1, destination.Probability.SourceLocation),
						             destination.Probability.SourceLocation).Optimize(),
						destination.Probability.SourceLocation, destination.Probability.Comment);
					// The sampling's assignment is rebuilt with value i, keeping the original
					// assignment's comment.
					for (var i = constant1; i <= constant2; ++i)
					{
						var pAssignments = new Assignment[destination.Assignments.Length];
						Array.Copy(destination.Assignments, pAssignments, destination.Assignments.Length);
						pAssignments[assignmentIndex] = new Assignment(
							assignment.Left,
							assignment.Right.ReplaceOne(se, new NumericValue(i, p2loc)),
							assignment.Index,
							assignment.Location,
							destination.Assignments[assignmentIndex].Comment);
						pDestinations.Add(new Destination(destination.TargetNode, pProbability, pAssignments,
						                                  destination.SourceLocation, destination.Comment));
					}

					// The edge's other destinations follow unchanged.
					foreach (var originalDest in edge.Destinations)
						if (originalDest != destination)
							pDestinations.Add(originalDest);
					edgeAgenda.AddLast(
						new Edge(edge.Label, edge.Rate, pGuard, pDestinations.ToArray(), edge.SourceLocation, edge.Comment));
				}
			}

			// True means every parameter combination has been turned into an agenda edge; the
			// original edge is not removed here.
			return true;
		}

		/// <summary>
		/// Unrolls all sampling expressions of infinite distributions defined for summands with fixed points assuming one of the
		/// combinations that are unique in the infinite distribution and the rest still infinite. Assumes that a sampling
		/// distribution expression occurs in a separate assignment, that it does not occur in conditional expressions and that
		/// there's only one such expression per such assignment because the output of a distribution, nor its domain, will be
		/// changed.
		/// </summary>
		/// <param name="automaton">The automaton in which to unroll sampling expressions defined with independent infinite distributions.</param>
		/// <param name="residualProbability">The residual probability mass over any subdomain approximation of an infinite continuous distribution.</param>
		/// <param name="ceh">The error handler to invoke when errors are encountered.</param>
		/// <returns>Automaton where all sampling expressions that may be unrolled have been unrolled, or <c>null</c> if an
		/// unsupported sampling assignment is encountered.</returns>
		public static Automaton UnrollContinuousDistributions(this Automaton automaton, double residualProbability,
															  ComponentErrorHandler ceh)
		{
			// Intervals per sampling expression, keyed by a null name and the expression, the key
			// form DoUnrollContinuousDistributions looks up for bare samplings. Each entry pairs
			// an interval with an expression for its probability.
			var dcIntrvls = new Dictionary<Pair<string, SamplingExpression>, Pair<ExpressionInterval, Expression>[]>();
			
			foreach (var loc in automaton.Locations)
			{
				foreach (var edge in loc.Edges)
				{
					foreach (var dest in edge.Destinations)
					{
						foreach (var assgn in dest.Assignments)
						{
							// Only samplings without finite support are collected here; finite
							// ones are left in place.
							var intev = assgn.Right.Descendants.OfType<SamplingExpression>().Where(sexp => !sexp.Distribution.IsFiniteSupport).ToList();
							if (intev.Count == 0)
								continue;
							// An assignment containing two or more such samplings fails the whole
							// call.
							if (intev.Count != 1)
							{
								ceh(string.Empty, "Unsupported sampling assignment.", Severity.Error, assgn.Right.Location);
								return null;
							}
							var samplexp = intev[0];
							// Intervals are computed once per distinct sampling key, so equal
							// samplings in several assignments share one array.
							if (!dcIntrvls.ContainsKey(Pair.Create((string)null, samplexp)))
							{
								// Tried in this order; each returns null unless the whole
								// right-hand side fits its pattern, so the first match wins and no
								// match is an error.
								var intervals = CheckExponentialSampling(assgn.Right, residualProbability)
												?? CheckUniformSampling(assgn.Right, residualProbability)
												?? CheckNormalSampling(assgn.Right, residualProbability);
								if (intervals == null)
								{
									ceh(string.Empty, "Unsupported sampling assignment.", Severity.Error, assgn.Right.Location);
									return null;
								}
								dcIntrvls.Add(Pair.Create((string)null, samplexp), intervals);
							}
						}
					}
				}
			}
			// All collected samplings are then unrolled in one pass over the automaton.
			return DoUnrollContinuousDistributions(automaton, dcIntrvls, ceh);
		}

		/// <summary>
		/// Accepts Exponential(λ) alone or added to an integer-typed expression on either side.
		/// Produces unit intervals [0, 1], [1, 2], … and a final [n, ∞), each with a symbolic
		/// probability; n follows from the quantile of the smallest possible rate at 1 −
		/// residualProbability.
		/// </summary>
		private static Pair<ExpressionInterval, Expression>[] CheckExponentialSampling(Expression rhs,
			double residualProbability)
		{
			SamplingExpression je;
			Expression ce, jp;
			var eadd = rhs as Addition;
			if (eadd == null)
			{
				// Without an addition the right-hand side must be the sampling itself; the summand
				// is then the constant 0.
				je = rhs as SamplingExpression;
				ce = new NumericValue(0, rhs.Location);
			}
			else
			{
				// The sampling may be either operand of the addition; the other operand becomes
				// the summand.
				je = eadd.Left as SamplingExpression;
				if (je == null)
				{
					je = eadd.Right as SamplingExpression;
					ce = eadd.Left;
				}
				else
				{
					ce = eadd.Right;
				}
			}
			if (je == null || je.Distribution != ProbabilityDistributionSymbol.Exponential)
				return null;
			jp = je.Parameters[0];
			// A summand not of integer type rejects the pattern.
			if (!IntegerType.Instance.IsAssignableFrom(ce.Type))
				return null;
			// The smallest possible rate has the heaviest tail, so sizing the intervals by it
			// gives the largest count any possible rate needs.
			var rate = jp.GetMinimumValue() as NumericValue;
			if (rate == null || rate.Value <= 0)
				return null;
			// With rate 1 and residualProbability 0.05, ⌈ln 20⌉ = ⌈2.996⌉ = 3, so there are four
			// intervals: [0, 1], [1, 2], [2, 3] and [3, ∞).
			var numIntervals = (int) Math.Ceiling(GetExponentialQuantile((double) rate.Value, residualProbability))
			                   + 1;
			var loc = je.Location;
			var intervals = new Pair<ExpressionInterval, Expression>[numIntervals];
			for (var i = 0; i < intervals.Length - 1; ++i)
			{
				// The mass of [i, i + 1] is F(i + 1) − F(i), kept symbolic in the rate expression
				// jp so that it follows the actual rate.
				var y = new Subtraction(GetExponentialCDF(jp, i + 1, loc), GetExponentialCDF(jp, i, loc), loc);
				var x = new ExpressionInterval(new NumericValue(i, loc), true,
				                               new NumericValue(i + 1, loc), true);
				intervals[i] = Pair.Create<ExpressionInterval, Expression>(x, y);
			}
			{
				// The last interval takes the whole tail 1 − F(n), so the weights sum to 1 for
				// every rate.
				var y = new Subtraction(new NumericValue(1, loc), GetExponentialCDF(jp, intervals.Length - 1, loc), loc);
				var x = new ExpressionInterval(new NumericValue(intervals.Length - 1, loc),
				                               true, null, false);
				intervals[intervals.Length - 1] = Pair.Create<ExpressionInterval, Expression>(x, y);
			}

			return intervals;
		}

		/// <summary>
		/// Returns the point x whose tail mass e^(−rate·x) equals oneMinusP, that is, x =
		/// −ln(oneMinusP) / rate.
		/// </summary>
		private static double GetExponentialQuantile(double rate, double oneMinusP)
		{
			return -Math.Log(oneMinusP) / rate;
		}

		/// <summary>
		/// Builds the expression 1 − e^(−rate·x); x = 0 short-cuts to the constant 0. e is a
		/// Rational built from Math.E, so the result carries that rounding.
		/// </summary>
		private static Expression GetExponentialCDF(Expression rate, int x, ILocation loc)
		{
			if (x == 0)
				return new NumericValue(0, loc);
			var e = new NumericValue(new Rational(Math.E), loc);
			var exponent = new Multiplication(new UnaryMinus(rate, rate.Location), new NumericValue(x, loc), loc);
			var pow = new FunctionCall(FunctionSymbol.Pow, new Expression[] { e, exponent }, loc);
			return new Subtraction(new NumericValue(1, loc), pow, loc);
		}

		/// <summary>
		/// Accepts only a bare Uniform(a, b). It splits [⌊min a⌋, ⌈max b⌉] into unit intervals [i,
		/// i + 1], each weighted by a symbolic CDF difference that is 0 for intervals outside the
		/// actual [a, b].
		/// </summary>
		private static Pair<ExpressionInterval, Expression>[] CheckUniformSampling(Expression rhs, double residualProbability)
		{
			if (!(rhs is SamplingExpression samplExp) || samplExp.Distribution != ProbabilityDistributionSymbol.Uniform)
				return null;
			var p1 = samplExp.Parameters[0];
			var p2 = samplExp.Parameters[1];
			var minp1 = p1.GetMinimumValue() as NumericValue;
			if (minp1 == null)
				return null;
			var maxp2 = p2.GetMaximumValue() as NumericValue;
			if (maxp2 == null || minp1.Value > maxp2.Value)
				return null;
			// With min a = 0.5 and max b = 3, minVl is 0, maxVl is 3, and the intervals are [0,
			// 1], [1, 2] and [2, 3].
			var minVl = (int) Rational.Floor(minp1.Value);
			var maxVl = (int) Rational.Ceil(maxp2.Value);
			var numValues = maxVl - minVl;
			var loc = samplExp.Location;
			// When the smallest possible a equals the largest possible b, one interval [a, b] with
			// probability 1 is returned.
			if (minp1.Value == maxp2.Value)
				return new[]
				{
					Pair.Create(
						new ExpressionInterval(new NumericValue(minp1.Value, loc), true, new NumericValue(maxp2.Value, loc),
						                       true), (Expression)new NumericValue(1, loc))
				};
			var intervals = new Pair<ExpressionInterval, Expression>[numValues];
			// Array slot i − minVl keeps the intervals in ascending order.
			for (var i = minVl; i < maxVl; ++i)
			{
				var y = new Subtraction(GetUniformCDF(p1, p2, i + 1, loc), GetUniformCDF(p1, p2, i, loc), loc);
				var x = new ExpressionInterval(new NumericValue(i, loc), true,
					new NumericValue(i + 1, loc), true);
				intervals[i - minVl] = Pair.Create<ExpressionInterval, Expression>(x, y);
			}
			return intervals;
		}

		/// <summary>
		/// Expression for the uniform CDF at the constant x: 0 when x ≤ lower, 1 when x ≥ upper,
		/// otherwise (x − lower)/(upper − lower). The bounds stay symbolic, so the branch is chosen
		/// by the parameters' values.
		/// </summary>
		private static Expression GetUniformCDF(Expression lower, Expression upper, Rational x, ILocation loc)
		{
			var xConst = new NumericValue(x, loc);
			var mainTerm = new Division(new Subtraction(xConst, lower, loc), new Subtraction(upper, lower, loc), loc);
			var lt0 = new LessThanOrEqual(xConst, lower, loc);
			var gt1 = new GreaterThanOrEqual(xConst, upper, loc);
			return new Choice(lt0, new NumericValue(0, loc), new Choice(gt1, new NumericValue(1, loc), mainTerm, loc), loc);
		}

		/// <summary>
		/// Accepts a bare Normal(μ, σ) with an integer-typed μ and a σ that reduces to a positive
		/// constant. Produces unit-width intervals on both sides of μ and two unbounded tails,
		/// sorted ascending, with numeric weights from Normal(0, σ), since shifting by μ leaves
		/// interval masses unchanged.
		/// </summary>
		private static Pair<ExpressionInterval, Expression>[] CheckNormalSampling(Expression rhs, double residualProbability)
		{
			if (!(rhs is SamplingExpression samplExp) || samplExp.Distribution != ProbabilityDistributionSymbol.Normal)
				return null;
			var p1 = samplExp.Parameters[0];
			if (!IntegerType.Instance.IsAssignableFrom(p1.Type))
				return null;
			var constant = samplExp.Parameters[1].Optimize() as NumericValue;
			if (constant == null)
				return null;
			var p2 = (double) constant.Value;
			if (p2 <= 0)
				return null;
			var nd = new MathNet.Numerics.Distributions.Normal(0, p2);
			// With σ = 1 and residualProbability 0.05, ⌈1.645⌉ = 2 gives six intervals: (−∞, μ−2],
			// [μ−2, μ−1], [μ−1, μ], [μ, μ+1], [μ+1, μ+2] and [μ+2, ∞).
			var numIntervals = 2 * (int) Math.Ceiling(nd.InverseCumulativeDistribution(1.0 - residualProbability)) + 2;
			var loc = samplExp.Location;
			var intervals = new Pair<ExpressionInterval, Expression>[numIntervals];
			// Step i fills the intervals from distance i to i + 1 below and above μ, mirrored
			// around index numIntervals / 2, both weighted Φ(−i) − Φ(−(i + 1)) by symmetry.
			for (var i = 0; i < numIntervals / 2 - 1; ++i)
			{
				var y = new NumericValue(new Rational(nd.CumulativeDistribution(-i) - nd.CumulativeDistribution(-(i + 1))), loc);
				var x = new ExpressionInterval(new Subtraction(p1, new NumericValue(i + 1, loc), loc).Optimize(), true, 
					new Subtraction(p1, new NumericValue(i, loc), loc).Optimize(), true);
				var x2 = new ExpressionInterval(new Addition(p1, new NumericValue(i, loc), loc).Optimize(), true,
					new Addition(p1, new NumericValue(i + 1, loc), loc).Optimize(), true);
				intervals[numIntervals / 2 - i - 1] = Pair.Create<ExpressionInterval, Expression>(x, y);
				intervals[numIntervals / 2 + i] =  Pair.Create<ExpressionInterval, Expression>(x2, y);
			}
			{
				// Both tails receive the mass below −(numIntervals/2 − 1), which by symmetry
				// equals the mass above the opposite point.
				var y = new NumericValue(new Rational(nd.CumulativeDistribution(-(numIntervals / 2 - 1))), loc);
				var ivl1 = new ExpressionInterval(null, false,
				                                  new Subtraction(
					                                  p1, new NumericValue(numIntervals / 2 - 1, loc),
					                                  loc).Optimize(), true);
				var ivl2 = new ExpressionInterval(
					new Addition(p1, new NumericValue(numIntervals / 2 - 1, loc), loc).Optimize(),
					true, null, false);
				intervals[0] = Pair.Create<ExpressionInterval, Expression>(ivl1, y);
				intervals[numIntervals - 1] = Pair.Create<ExpressionInterval, Expression>(ivl2, y);
			}
			return intervals;
		}

		/// <summary>
		/// Abstracts a continuous distribution sampling expression in an automaton so that the sampling expression assigned to a variable
		/// is unrolled wherever the sampling expression occurs.
		/// Lossy, because there is only a finite number of discretised values to assign to variables.
		/// Assumes sampling occurs in a separate assignment.
		/// </summary>
		/// <param name="automaton">An automaton to abstract.</param>
		/// <param name="disjointSortedIntervals">Disjoint intervals to abstract distribution sampling expression to.</param>
		/// <param name="errors">The method to invoke when an error occurs.</param>
		/// <returns>Abstracted automaton.</returns>
		public static Automaton UnrollContinuousDistributions(this Automaton automaton,
			Dictionary<string, DoubleInterval[]> disjointSortedIntervals, ComponentErrorHandler errors)
		{
			// Keyed by (name, sampling) for named samplings and by (null, sampling) for bare ones;
			// the values hold the user intervals and a location for diagnostics.
			var dcIntrvls = new Dictionary<Pair<string, SamplingExpression>, Pair<DoubleInterval[], ILocation>>();
			foreach (var loc in automaton.Locations)
			{
				foreach (var edge in loc.Edges)
				{
					foreach (var dest in edge.Destinations)
					{
						// The right-hand sides are copied into a local array, and only this copy
						// is rewritten, so the scan leaves the automaton unchanged.
						var rightAssignments = Array.ConvertAll(dest.Assignments, assgn => assgn.Right);
						for (var idx = 0; idx < rightAssignments.Length; ++idx)
						{
							// Each pass handles the first remaining named expression and replaces
							// all its occurrences, so the loop ends when none is left. A named
							// expression that wraps no sampling, or has no intervals for its name,
							// is unwrapped so that samplings inside it reach the second loop.
							while (rightAssignments[idx].Descendants.OfType<NamedExpression>().FirstOrDefault() is NamedExpression nex)
							{
								if (!(nex.Expression is SamplingExpression cSampleExp))
								{
									rightAssignments[idx] = rightAssignments[idx].ReplaceAll(nex, nex.Expression);
									continue;
								}
								var pexp = Pair.Create(nex.Name, cSampleExp);
								if (!disjointSortedIntervals.ContainsKey(nex.Name))
								{
									rightAssignments[idx] = rightAssignments[idx].ReplaceAll(nex, nex.Expression);
									continue;
								}
								if (!dcIntrvls.ContainsKey(pexp))
									dcIntrvls.Add(pexp, Pair.Create(disjointSortedIntervals[nex.Name], cSampleExp.Location));
								// Replacing a registered named sampling with zero keeps the second
								// loop from collecting its inner sampling again.
								rightAssignments[idx] = rightAssignments[idx].ReplaceAll(nex, NumericValue.Zero);
							}

							// Bare samplings are looked up by distribution name, and any sampling
							// without intervals fails the call. Replacing each with zero makes the
							// loop terminate.
							while (rightAssignments[idx].Descendants.OfType<SamplingExpression>().FirstOrDefault() is SamplingExpression cSampleExp)
							{
								if (!disjointSortedIntervals.ContainsKey(cSampleExp.Distribution.Name))
								{
									errors(string.Empty,
										   "No abstraction intervals provided for sampling expression.",
										   Severity.Error,
										   cSampleExp.Location);
									return null;
								}
								var pexp = Pair.Create<string, SamplingExpression>(null, cSampleExp);
								if (!dcIntrvls.ContainsKey(pexp))
									dcIntrvls.Add(pexp, Pair.Create(disjointSortedIntervals[cSampleExp.Distribution.Name], cSampleExp.Location));
								rightAssignments[idx] = rightAssignments[idx].ReplaceAll(cSampleExp, NumericValue.Zero);
							}
						}
					}
				}
			}
			// Each warning below is issued at most once per call, however many samplings of that
			// kind have nonstandard parameters.
			var ncWarnedAlready = false;
			var dcWarnedAlready = false;
			var uniWarnedAlready = false;
			// Intervals are read on the standard scale and must exactly cover the standard
			// support. DoUnrollContinuousDistributions maps them through the actual parameters as
			// μ + t·σ, t/λ or a + (b − a)·t. Keys for other distributions pass unchecked here and
			// are rejected there.
			foreach (var kvp in dcIntrvls)
			{
				if (kvp.Key.Item2.Distribution == ProbabilityDistributionSymbol.Normal)
				{
					// The test compares the parameter expressions with the constants 0 and 1, so a
					// parameter that merely evaluates to them still triggers the warning.
					if (!ncWarnedAlready && (!NumericValue.Zero.Equals(kvp.Key.Item2.Parameters[0])
											 || !NumericValue.One.Equals(kvp.Key.Item2.Parameters[1])))
					{
						errors(string.Empty,
							   "Abstraction intervals for normal distributions are always interpreted relative to the underlying standard normal distribution, i.e. Normal(0, 1).",
							   Severity.Warning,
							   kvp.Value.Item2);
						ncWarnedAlready = true;
					}
				
					// Normal intervals must cover the whole real line.
					if (!CheckIntervalCoverage(kvp.Value.Item1, DoubleInterval.Universal,
						errors.GetLocationErrorHandler(kvp.Value.Item2)))
						return null;
				}
				else if (kvp.Key.Item2.Distribution == ProbabilityDistributionSymbol.Exponential)
				{
					if (!dcWarnedAlready && (!NumericValue.One.Equals(kvp.Key.Item2.Parameters[0])))
					{
						errors(string.Empty,
							   "Abstraction intervals for exponential distributions are always interpreted relative to the underlying standard exponential distribution, i.e. Exponential(1).",
							   Severity.Warning,
							   kvp.Value.Item2);
						dcWarnedAlready = true;
					}
				
					// Exponential intervals must cover DoubleInterval.ZeroToInfinity.
					if (!CheckIntervalCoverage(kvp.Value.Item1, DoubleInterval.ZeroToInfinity,
											   errors.GetLocationErrorHandler(kvp.Value.Item2)))
						return null;
				}
				else if (kvp.Key.Item2.Distribution == ProbabilityDistributionSymbol.Uniform)
				{
					if (!uniWarnedAlready && (!NumericValue.Zero.Equals(kvp.Key.Item2.Parameters[0])
											  || !NumericValue.One.Equals(kvp.Key.Item2.Parameters[1])))
					{
						errors(string.Empty,
							   "Abstraction intervals for uniform distributions are always interpreted relative to the underlying standard uniform distribution, i.e. Uniform(0, 1).",
							   Severity.Warning,
							   kvp.Value.Item2);
						uniWarnedAlready = true;
					}

					// The standard uniform support is the closed interval [0, 1].
					var stdSupport = new DoubleInterval(new DoubleLowerBound(0.0, true), new DoubleUpperBound(1.0, true));
					if (!CheckIntervalCoverage(kvp.Value.Item1, stdSupport, errors.GetLocationErrorHandler(kvp.Value.Item2)))
						return null;
				}
			}

			// Converts each double interval into an expression interval, with infinite ends as
			// null bounds and finite ends as Rational constants. The null probability tells
			// DoUnrollContinuousDistributions to compute the weight from the standard
			// distribution.
			var newIntervals = new Dictionary<Pair<string, SamplingExpression>, Pair<ExpressionInterval, Expression>[]>(dcIntrvls.Count);
			foreach (var kvp in dcIntrvls)
				newIntervals.Add(kvp.Key, kvp.Value.Item1.SelectArray(di => Pair.Create(new ExpressionInterval(double.IsNegativeInfinity(di.LowerBound.Value) ? null : new NumericValue(new Rational(di.LowerBound.Value), kvp.Value.Item2), di.LowerBound.IsInclusive, double.IsPositiveInfinity(di.UpperBound.Value) ? null : new NumericValue(new Rational(di.UpperBound.Value), kvp.Value.Item2), di.UpperBound.IsInclusive), (Expression)null)));
			return DoUnrollContinuousDistributions(automaton, newIntervals, errors);
		}

		/// <summary>
		/// Shared back end of both UnrollContinuousDistributions overloads; each interval array is
		/// expected in ascending order. An entry with a probability expression has its bounds used
		/// as they stand. An entry with a null probability is a standard-scale interval that is
		/// rescaled by the sampling's parameters and weighted by the standard distribution's mass.
		/// </summary>
		private static Automaton DoUnrollContinuousDistributions(this Automaton automaton,
			Dictionary<Pair<string, SamplingExpression>, Pair<ExpressionInterval, Expression>[]> disjointSortedIntervals,
														 ComponentErrorHandler errors)
		{
			if (automaton == null)
				throw new ArgumentNullException(nameof(automaton));
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));
			// Locations are copied first for the same reason as in UnrollFiniteDistributions: any
			// destination can be redirected before its target is finalized.
			var pLocations = new Location[automaton.Locations.Length];
			var locationMap = new Dictionary<Location, Location>();
			for (int i = 0; i < automaton.Locations.Length; ++i)
			{
				var location = automaton.Locations[i];
				var pLocation = new Location(location.Name, location.Label, location.SourceLocation, location.Comment);
				pLocations[i] = pLocation;
				locationMap.Add(location, pLocation);
			}

			// The counter is shared across all locations, so every unrolled sampling occurrence
			// gets fresh variable names ending in _{occurrence}_{interval}.
			var nondetVarCount = 0;
			foreach (var location in automaton.Locations)
			{
				var pLocation = locationMap[location];
				var pEdges = new List<Edge>(location.Edges.Length);
				var edgeAgenda = new LinkedList<Edge>(location.Edges);
				while (edgeAgenda.Count != 0)
				{
					var edge = edgeAgenda.First.Value;
					edgeAgenda.RemoveFirst();
					var unrolled = false;
					Expression samplExp = null;
					foreach (var destination in edge.Destinations)
					{
						for (var assgnIdx = 0; assgnIdx < destination.Assignments.Length; ++assgnIdx)
						{
							var assignment = destination.Assignments[assgnIdx];
							// Finds the first descendant with registered intervals: a bare
							// sampling under a null name, or a named expression wrapping a
							// sampling under its name. After replacement the sampling is gone, so
							// a requeued edge does not match it again.
							if ((samplExp = assignment.Right.Descendants.FirstOrDefault(exp =>
							{
								return exp is SamplingExpression samplingEx && disjointSortedIntervals.ContainsKey(Pair.Create((string)null, samplingEx))
								       || exp is NamedExpression nmexp
								       && nmexp.Expression is SamplingExpression
								       && disjointSortedIntervals.ContainsKey(Pair.Create(nmexp.Name,
									                                                      (SamplingExpression)nmexp
										                                                      .Expression));
							})) != null)
							{
								// The lookup key mirrors the search predicate, so it always finds
								// the entry that made the search match.
								var interval = disjointSortedIntervals[
									samplExp is NamedExpression nmexp ? Pair.Create(nmexp.Name, (SamplingExpression) nmexp.Expression)
										: Pair.Create((string)null, (SamplingExpression)samplExp)];
								var nvcNo = nondetVarCount++;
								// For a named match the inner sampling is the one replaced; the
								// name wrapper stays around the nondeterministic choice.
								var cSampleExp = (SamplingExpression)(samplExp is NamedExpression nmxp
									? nmxp.Expression
									: samplExp);
								// Normal: one destination per interval, each assigning a fresh
								// real variable constrained to that interval.
								if (cSampleExp.Distribution == ProbabilityDistributionSymbol.Normal)
								{
									var pDestinations = new List<Destination>(interval.Length);
									var doubleIntervals = new List<DoubleInterval>(interval.Length);
									for (var i = 0; i < interval.Length; ++i)
									{
										var curInterval = interval[i];
										var nondetVarRef = new VariableReference(
											new VariableSymbol("__normal_interval_" + nvcNo.ToString(CultureInfo.InvariantCulture) + "_" + i.ToString(CultureInfo.InvariantCulture), RealType.Instance, false, cSampleExp.Location),
											cSampleExp.Location);
										Expression parameterGuard1 = null;
										Expression parameterGuard2 = null;
										Expression assignmentValue;
										if (curInterval.Item2 == null)
										{
											// A standard-scale bound t becomes μ + t·σ; a null
											// bound leaves that side unconstrained.
											if (curInterval.Item1.Lower != null)
											{
												var lowerValue = new Addition(cSampleExp.Parameters[0], new Multiplication(curInterval.Item1.Lower, cSampleExp.Parameters[1], cSampleExp.Location), cSampleExp.Location);
												if (curInterval.Item1.IsLowerInclusive)
													parameterGuard1 = new GreaterThanOrEqual(nondetVarRef, lowerValue, cSampleExp.Location);
												else
													parameterGuard1 = new GreaterThan(nondetVarRef, lowerValue, cSampleExp.Location);
											}
											if (curInterval.Item1.Upper != null)
											{
												var upperValue = new Addition(cSampleExp.Parameters[0], new Multiplication(curInterval.Item1.Upper, cSampleExp.Parameters[1], cSampleExp.Location), cSampleExp.Location);
												if (curInterval.Item1.IsUpperInclusive)
													parameterGuard2 = new LessThanOrEqual(nondetVarRef, upperValue, cSampleExp.Location);
												else
													parameterGuard2 = new LessThan(nondetVarRef, upperValue, cSampleExp.Location);
											}
											// The weight is the standard normal mass of the
											// interval minus its overlap with intervals already
											// used for this occurrence.
											var normalDouble = ExtractConcreteInterval(curInterval.Item1);
											assignmentValue = new NumericValue(new Rational(NormalIntervalDist(normalDouble, doubleIntervals)), cSampleExp.Location);
											doubleIntervals.Add(normalDouble);
										}
										else
										{
											// For a precomputed entry, the probability expression
											// is used as is, and the bounds enter the constraint
											// unchanged because they already lie around μ.
											assignmentValue = curInterval.Item2;
											var localLoc = cSampleExp.Location;
											MakeConstraint(curInterval.Item1, nondetVarRef, localLoc, out parameterGuard1, out parameterGuard2);
										}

										Expression parameterGuard;
										// The two sides are combined, or only one is used when the
										// other is unbounded.
										if (parameterGuard1 == null || parameterGuard2 == null)
											parameterGuard = parameterGuard1 ?? parameterGuard2;
										else
											parameterGuard = new BooleanAnd(parameterGuard1, parameterGuard2, cSampleExp.Location);
										var newAssignments = new Assignment[destination.Assignments.Length];
										Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
										// The sampling becomes a nondeterministic value of the
										// fresh variable satisfying the guard, so the interval's
										// whole range stays possible.
										var nondetReplacement = new Nondeterministic(nondetVarRef, parameterGuard, cSampleExp.Location);
										newAssignments[assgnIdx] = new Assignment(
											assignment.Left,
											assignment.Right.ReplaceOne(cSampleExp, nondetReplacement),
											assignment.Index,
											assignment.Location, assignment.Comment);
										// The destination's probability is scaled by the
										// interval's weight.
										var newProbability = new CommentedExpression(new Multiplication(destination.Probability.Expression, assignmentValue, null),
														  destination.Probability.SourceLocation,
														  destination.Probability.Comment);
										pDestinations.Add(new Destination(destination.TargetNode,
																		 newProbability,
																		 newAssignments,
																		 destination.SourceLocation,
											                              destination.Comment));
									}

									foreach (var originalDest in edge.Destinations)
										if (originalDest != destination)
											pDestinations.Add(originalDest);

									// The guard is unchanged because the intervals constrain the
									// assigned value, not the parameters.
									edgeAgenda.AddLast(
										new Edge(edge.Label,
										         edge.Rate,
										         edge.Guard,
										         pDestinations.ToArray(),
										         edge.SourceLocation,
										         edge.Comment));
								}
								else if (cSampleExp.Distribution == ProbabilityDistributionSymbol.Exponential)
								{
									var pDestinations = new List<Destination>(interval.Length);
									var doubleIntervals = new List<DoubleInterval>(interval.Length);
									for (var i = 0; i < interval.Length; ++i)
									{
										var curInterval = interval[i];
										var nondetVarRef = new VariableReference(
											new VariableSymbol("__exp_interval_" + nvcNo.ToString(CultureInfo.InvariantCulture) + "_" + i.ToString(CultureInfo.InvariantCulture), RealType.Instance, false, cSampleExp.Location),
											cSampleExp.Location);
										Expression parameterGuard1 = null;
										Expression parameterGuard2 = null;
										Expression assignmentValue;
										if (curInterval.Item2 == null)
										{
											// Exponential bounds scale as t / λ, since
											// Exponential(λ) equals Exponential(1) divided by λ.
											// Only the upper bound may be missing on this path.
											var lowerValue = new Division(curInterval.Item1.Lower, cSampleExp.Parameters[0], cSampleExp.Location);
											if (curInterval.Item1.IsLowerInclusive)
												parameterGuard1 = new GreaterThanOrEqual(nondetVarRef, lowerValue, cSampleExp.Location);
											else
												parameterGuard1 = new GreaterThan(nondetVarRef, lowerValue, cSampleExp.Location);
											if (curInterval.Item1.Upper != null)
											{
												var upperValue = new Division(curInterval.Item1.Upper, cSampleExp.Parameters[0], cSampleExp.Location);
												if (curInterval.Item1.IsUpperInclusive)
													parameterGuard2 = new LessThanOrEqual(nondetVarRef, upperValue, cSampleExp.Location);
												else
													parameterGuard2 = new LessThan(nondetVarRef, upperValue, cSampleExp.Location);
											}
											var exponentialDouble = ExtractConcreteInterval(curInterval.Item1);
											// The mass is taken from Exponential(1), matching the
											// standard-scale reading of the intervals.
											assignmentValue = new NumericValue(new Rational(ExponentialIntervalDist(exponentialDouble, doubleIntervals, 1)), cSampleExp.Location);
											doubleIntervals.Add(exponentialDouble);
										}
										else
										{
											assignmentValue = curInterval.Item2;
											var localLoc = cSampleExp.Location;
											MakeConstraint(curInterval.Item1, nondetVarRef, localLoc, out parameterGuard1, out parameterGuard2);
										}

										Expression parameterGuard;
										// The lower constraint is used alone when no upper
										// constraint exists.
										if (parameterGuard2 == null)
											parameterGuard = parameterGuard1;
										else
											parameterGuard = new BooleanAnd(parameterGuard1, parameterGuard2, cSampleExp.Location);
										var newAssignments = new Assignment[destination.Assignments.Length];
										Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
										var nondetReplacement = new Nondeterministic(nondetVarRef, parameterGuard, cSampleExp.Location);
										newAssignments[assgnIdx] = new Assignment(
											assignment.Left,
											assignment.Right.ReplaceOne(cSampleExp, nondetReplacement),
											assignment.Index,
											assignment.Location, assignment.Comment);
										var newProbability = new CommentedExpression(new Multiplication(destination.Probability.Expression, assignmentValue, null),
																	  destination.Probability.SourceLocation,
																	  destination.Probability.Comment);
										pDestinations.Add(new Destination(destination.TargetNode,
																		 newProbability,
																		 newAssignments,
																		 destination.SourceLocation,
																		 destination.Comment));
									}

									foreach (var originalDest in edge.Destinations)
										if (originalDest != destination)
											pDestinations.Add(originalDest);

									edgeAgenda.AddLast(
										new Edge(edge.Label,
										         edge.Rate,
										         edge.Guard,
										         pDestinations.ToArray(),
										         edge.SourceLocation,
										         edge.Comment));
								}
								else if (cSampleExp.Distribution == ProbabilityDistributionSymbol.Uniform)
								{
									// for continuous uniform distribution between a and b:
									// min: a, max: b
									var pDestinations = new List<Destination>(interval.Length);
									var doubleIntervals = new List<DoubleInterval>(interval.Length);
									for (var i = 0; i < interval.Length; ++i)
									{
										var curInterval = interval[i];
										var nondetVarRef = new VariableReference(
											new VariableSymbol("__uni_interval_" + nvcNo.ToString(CultureInfo.InvariantCulture) + "_" + i.ToString(CultureInfo.InvariantCulture), RealType.Instance, false, cSampleExp.Location),
											cSampleExp.Location);
										Expression parameterGuard1 = null;
										Expression parameterGuard2 = null;
										Expression assignmentValue;
										if (curInterval.Item2 == null)
										{
											// A standard bound t in [0, 1] maps to a + (b − a)·t,
											// so both sides are always constrained on this path.
											var bigA = cSampleExp.Parameters[0];
											var bigBminusA = new Subtraction(cSampleExp.Parameters[1], cSampleExp.Parameters[0], cSampleExp.Location);
											var lowerValue = new Addition(bigA, new Multiplication(bigBminusA, curInterval.Item1.Lower, cSampleExp.Location), cSampleExp.Location);
											if (curInterval.Item1.IsLowerInclusive)
												parameterGuard1 = new GreaterThanOrEqual(nondetVarRef, lowerValue, cSampleExp.Location);
											else
												parameterGuard1 = new GreaterThan(nondetVarRef, lowerValue, cSampleExp.Location);
											var upperValue = new Addition(bigA, new Multiplication(bigBminusA, curInterval.Item1.Upper, cSampleExp.Location), cSampleExp.Location);
											if (curInterval.Item1.IsUpperInclusive)
												parameterGuard2 = new LessThanOrEqual(nondetVarRef, upperValue, cSampleExp.Location);
											else
												parameterGuard2 = new LessThan(nondetVarRef, upperValue, cSampleExp.Location);
											var uniformDouble = ExtractConcreteInterval(curInterval.Item1);
											// The mass comes from Uniform(0, 1), matching the
											// standard-scale intervals.
											assignmentValue = new NumericValue(new Rational(UniformIntervalDist(uniformDouble, doubleIntervals, 0, 1)), cSampleExp.Location);
											doubleIntervals.Add(uniformDouble);
										}
										else
										{
											assignmentValue = curInterval.Item2;
											var localLoc = cSampleExp.Location;
											MakeConstraint(curInterval.Item1, nondetVarRef, localLoc, out parameterGuard1, out parameterGuard2);
										}

										var newAssignments = new Assignment[destination.Assignments.Length];
										Array.Copy(destination.Assignments, newAssignments, destination.Assignments.Length);
										// Unlike the other cases, the two constraints are always
										// conjoined.
										var nondetReplacement = new Nondeterministic(nondetVarRef, new BooleanAnd
										                                                          (parameterGuard1,
										                                                           parameterGuard2,
										                                                           cSampleExp.Location),
																					cSampleExp.Location);
										newAssignments[assgnIdx] = new Assignment(
											assignment.Left,
											assignment.Right.ReplaceOne(cSampleExp, nondetReplacement),
											assignment.Index,
											assignment.Location, assignment.Comment);
										var newProbability = new CommentedExpression(new Multiplication(destination.Probability.Expression, assignmentValue, null),
																	  destination.Probability.SourceLocation,
																	  destination.Probability.Comment);
										pDestinations.Add(new Destination(destination.TargetNode,
																		 newProbability,
																		 newAssignments,
																		 destination.SourceLocation,
																		 destination.Comment));
									}

									foreach (var originalDest in edge.Destinations)
										if (originalDest != destination)
											pDestinations.Add(originalDest);
									
									edgeAgenda.AddLast(
										new Edge(edge.Label,
										         edge.Rate,
										         edge.Guard,
										         pDestinations.ToArray(),
										         edge.SourceLocation,
										         edge.Comment));
								}
								else
								{
									// Intervals registered for any other distribution end the
									// whole call here.
									errors(string.Empty,
									       "Cannot abstract " + cSampleExp.Distribution.Name.ToLowerInvariant() +
									       " distribution sampling expressions.",
									       Severity.Error,
									       cSampleExp.Location);
									return null;
								}

								// The edge now exists only through its replacement on the agenda,
								// so the breaks below stop the search.
								unrolled = true;
								break;
							}
						}
						if (unrolled)
							break;
					}
					// An unrolled edge is dropped; its replacement is inspected again later.
					if (unrolled)
						continue;

					// update edge with updated destinations that point to new locations
					var updatedDestinations = Array.ConvertAll(edge.Destinations, dest =>
					                                                              new Destination(
						                                                              locationMap[dest.TargetNode],
						                                                              dest.Probability,
						                                                              dest.Assignments,
						                                                              dest.SourceLocation,
						                                                              dest.Comment)
					                                          );

					// Destinations now point at the copied locations; every other field is carried
					// over.
					var pEdge = new Edge(edge.Label,
					                     edge.Rate,
					                     edge.Guard,
					                     updatedDestinations,
					                     edge.SourceLocation,
					                     edge.Comment);
					pEdges.Add(pEdge);
				}

				// Each copy is finalized once, with the original's time progress, transient values
				// and the rewritten edges.
				pLocation.Finalize(location.TimeProgress, location.TransientValues, pEdges.ToArray());
			}

			// Variables, initial-state restriction and functions are shared with the input; only
			// locations and edges are new.
			return new Automaton(automaton.Name,
			                     automaton.Variables,
			                     automaton.InitialStatesRestriction,
			                     pLocations,
			                     automaton.InitialLocations.SelectArray(il => locationMap[il]),
			                     automaton.Functions,
			                     automaton.SourceLocation,
			                     automaton.Comment);
		}

		/// <summary>
		/// Builds the lower and upper comparisons of nondetVarRef against an interval's bounds,
		/// strict or non-strict as the interval says, and null for a missing bound. The bounds are
		/// used as given, without rescaling.
		/// </summary>
		private static void MakeConstraint(ExpressionInterval curInterval, VariableReference nondetVarRef, ILocation seLocation, out Expression left, out Expression right)
		{
			if (curInterval.Lower == null)
				left = null;
			else if (curInterval.IsLowerInclusive)
				left = new GreaterThanOrEqual(nondetVarRef, curInterval.Lower, seLocation);
			else
				left = new GreaterThan(nondetVarRef, curInterval.Lower, seLocation);

			if (curInterval.Upper == null)
				right = null;
			else if (curInterval.IsUpperInclusive)
				right = new LessThanOrEqual(nondetVarRef, curInterval.Upper, seLocation);
			else
				right = new LessThan(nondetVarRef, curInterval.Upper, seLocation);
		}

		/// <summary>
		/// Checks that the sorted intervals, merged from left to right, form exactly target. Each
		/// interval must be adjacent to the union built so far, and the final union must equal
		/// target, so a list that leaves any stretch of the support uncovered is rejected.
		/// </summary>
		private static bool CheckIntervalCoverage(DoubleInterval[] sortedIntervals, DoubleInterval target,
		                                          LocationErrorHandler leh)
		{
			// An empty list covers nothing and is rejected.
			if (sortedIntervals.Length == 0)
			{
				leh(string.Empty, "Specified abstraction intervals do not cover the distribution's support (" +
				                  target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
				return false;
			}
			var c = sortedIntervals[0];
			for(var i=1;i<sortedIntervals.Length;++i)
			{
				if (!c.IsAdjacentTo(sortedIntervals[i]))
				{
					leh(string.Empty, "Specified abstraction intervals do not exactly cover the distribution's support (" +
					                  target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
					return false;
				}

				// c grows to the union of all intervals checked so far.
				c |= sortedIntervals[i];
			}
			// The merged union must equal target exactly, so coverage extending beyond the support
			// is also rejected.
			if (c != target)
			{
				leh(string.Empty, "Specified abstraction intervals do not exactly cover the distribution's support (" +
				                  target.ToString(CultureInfo.InvariantCulture) + ").", Severity.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Computes the standard normal mass of cur through Φ(x) = ½·erfc(−x/√2), minus the mass of
		/// cur's overlap with each earlier interval, so shared mass is not counted twice. For cur =
		/// [0, ∞) with nothing used, the result is 1 − 0.5 = 0.5.
		/// </summary>
		private static double NormalIntervalDist(DoubleInterval cur,
		                                         List<DoubleInterval> alreadyUsed)
		{
			var ret = 0.5 * NormalCDF.erfc(-cur.UpperBound.Value / Math.Sqrt(2))
						- 0.5 * NormalCDF.erfc(-cur.LowerBound.Value / Math.Sqrt(2));
			foreach (var d in alreadyUsed)
			{
				if (cur.Overlaps(d))
				{
					var d2 = cur & d;
					ret -= 0.5 * NormalCDF.erfc(-d2.UpperBound.Value / Math.Sqrt(2))
						- 0.5 * NormalCDF.erfc(-d2.LowerBound.Value / Math.Sqrt(2));
				}
			}

			return ret;
		}

		/// <summary>
		/// Uses the same scheme with ExponentialCDF.getCDF at rate lambda; the caller passes 1.
		/// </summary>
		private static double ExponentialIntervalDist(DoubleInterval cur,
													 List<DoubleInterval> alreadyUsed, double lambda)
		{
			var ret = ExponentialCDF.getCDF(lambda, cur.UpperBound.Value) - ExponentialCDF.getCDF(lambda, cur.LowerBound.Value);
			foreach (var d in alreadyUsed)
			{
				if (cur.Overlaps(d))
				{
					var d2 = cur & d;
					ret -= ExponentialCDF.getCDF(lambda, d2.UpperBound.Value) - ExponentialCDF.getCDF(lambda, d2.LowerBound.Value);
				}
			}

			return ret;
		}

		/// <summary>
		/// Uses the same scheme with UniformCDF.getCDF over [lower, upper]; the caller passes 0 and
		/// 1.
		/// </summary>
		private static double UniformIntervalDist(DoubleInterval cur,
													 List<DoubleInterval> alreadyUsed, double lower, double upper)
		{
			var ret = UniformCDF.getCDF(lower, upper, cur.UpperBound.Value)
				- UniformCDF.getCDF(lower, upper, cur.LowerBound.Value);
			foreach (var d in alreadyUsed)
			{
				if (cur.Overlaps(d))
				{
					var d2 = cur & d;
					ret -= UniformCDF.getCDF(lower, upper, d2.UpperBound.Value)
						- UniformCDF.getCDF(lower, upper, d2.LowerBound.Value);
				}
			}

			return ret;
		}

		/// <summary>
		/// Turns an expression interval into doubles, with null bounds becoming infinities. Any
		/// present bound must be a NumericValue, as in the intervals built by the user-interval
		/// overload; otherwise the cast throws.
		/// </summary>
		private static DoubleInterval ExtractConcreteInterval(ExpressionInterval cur)
		{
			var ll = new DoubleLowerBound(cur.Lower == null ? double.NegativeInfinity : (double) ((NumericValue) cur.Lower).Value, cur.IsLowerInclusive);
			var ul = new DoubleUpperBound(cur.Upper == null ? double.PositiveInfinity : (double) ((NumericValue) cur.Upper).Value, cur.IsUpperInclusive);
			return new DoubleInterval(ll, ul);
		}

		/// <summary>
		/// True for a sampling expression, or for a floor, ceil, min or max call with such a
		/// pattern in any argument, checked recursively. max(0, floor(X)) matches even though
		/// UnrollFiniteDistributions then rejects that nesting.
		/// </summary>
		internal static bool IsSamplingPattern(Expression exp)
		{
			if (exp is SamplingExpression)
				return true;
			if (exp is FunctionCall fc
			    && (fc.Function == FunctionSymbol.Floor || fc.Function == FunctionSymbol.Ceil
			        || fc.Function == FunctionSymbol.Min || fc.Function == FunctionSymbol.Max))
				return fc.Parameters.Any(e => IsSamplingPattern(e));
			return false;
		}
	}
}
