// Stands in for PHAVer v0.38 (the outside hybrid verifier that Pelrifen.Hybrid, the prohver
// engine, runs as "phaver-64"). Run with no arguments it prints the banner the engine checks.
// Run on a model file written by SymbolicAutomaton.ToPhaver, it reads the discrete structure
// (locations, jumps with their palt weights, the error jumps to the forbidden location and the
// initial location) and writes the graph file named in aut.reach_graph("...", forbidden): one
// abstract state per reachable location, one distribution per jump. Guards, invariants and flows
// are not analysed (a jump is left out only when its guard is the literal "false"), so the graph
// over-approximates the one PHAVer computes and maximum probabilities are upper bounds.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

const string Banner = "PHAVer v0.38, last modified Jan. 9, 2007, compiled Oct 13 2010, 12:54:07";

Console.WriteLine(Banner);
if (args.Length == 0)
{
	Console.WriteLine("Usage: phaver-64 file");
	return 0;
}

string text;
try
{
	text = File.ReadAllText(args[0]);
}
catch (Exception e)
{
	Console.Error.WriteLine("Cannot read " + args[0] + ": " + e.Message);
	return 1;
}
Console.WriteLine("Parsing file " + args[0]);

// Statements end with ';'; formulas and do-blocks hold none.
var locations = new List<string>();
var edges = new Dictionary<string, List<List<(double Weight, string Target)>>>();
string initialLocation = null, graphFile = null, currentLocation = null;
foreach (var rawStatement in text.Split(';'))
{
	var statement = Regex.Replace(rawStatement, @"\s+", " ").Trim();
	Console.Write('.');
	var loc = Regex.Match(statement, @"(?:^|\s)loc (\w+):");
	if (loc.Success)
	{
		currentLocation = loc.Groups[1].Value;
		locations.Add(currentLocation);
		edges[currentLocation] = new List<List<(double, string)>>();
		continue;
	}
	var when = Regex.Match(statement, @"^when (.*?) sync (\w+) (.*)$");
	if (when.Success)
	{
		if (currentLocation == null || when.Groups[1].Value == "false")
			continue;
		var body = when.Groups[3].Value;
		var branches = new List<(double, string)>();
		if (body.StartsWith("palt", StringComparison.Ordinal))
		{
			foreach (Match m in Regex.Matches(body, @"(\d+(?:\.\d+)?) ?: ?do \{[^}]*\} goto (\w+)"))
				branches.Add((double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Groups[2].Value));
		}
		else
		{
			var m = Regex.Match(body, @"^do \{[^}]*\} goto (\w+)$");
			if (m.Success)
				branches.Add((1.0, m.Groups[1].Value));
		}
		if (branches.Count == 0)
		{
			Console.Error.WriteLine("Cannot read the jump \"" + statement + "\".");
			return 1;
		}
		edges[currentLocation].Add(branches);
		continue;
	}
	var initially = Regex.Match(statement, @"initially: ?(\w+)");
	if (initially.Success)
	{
		initialLocation = initially.Groups[1].Value;
		continue;
	}
	var reachGraph = Regex.Match(statement, @"reach_graph\(""([^""]+)""");
	if (reachGraph.Success)
		graphFile = reachGraph.Groups[1].Value;
}
Console.WriteLine();
if (initialLocation == null || graphFile == null || !edges.ContainsKey(initialLocation))
{
	Console.Error.WriteLine("The model has no initial location or no reach_graph command.");
	return 1;
}
var forbidden = Regex.Match(text, @"forbidden = aut\.\{ ?(\w+)");
var unsafeLocation = forbidden.Success ? forbidden.Groups[1].Value : null;

// Breadth-first over the locations reachable from the initial one; ids start at 1.
var ids = new Dictionary<string, int> { [initialLocation] = 1 };
var queue = new Queue<string>(new[] { initialLocation });
var distributions = new StringBuilder();
var transitions = new StringBuilder();
int distributionCount = 0;
while (queue.Count > 0)
{
	var source = queue.Dequeue();
	if (!edges.TryGetValue(source, out var sourceEdges))
	{
		Console.Error.WriteLine("Jump to the undeclared location " + source + ".");
		return 1;
	}
	foreach (var branches in sourceEdges)
	{
		var distribution = ++distributionCount;
		var totalWeight = branches.Sum(b => b.Weight);
		for (int b = 0; b < branches.Count; b++)
		{
			var label = "d" + distribution.ToString(CultureInfo.InvariantCulture) + "_" + b.ToString(CultureInfo.InvariantCulture);
			var target = branches[b].Target;
			if (!ids.ContainsKey(target))
			{
				ids.Add(target, ids.Count + 1);
				queue.Enqueue(target);
			}
			distributions.Append(label).Append(' ').Append(distribution.ToString(CultureInfo.InvariantCulture)).Append(' ')
				.Append((branches[b].Weight / totalWeight).ToString("R", CultureInfo.InvariantCulture)).Append('\n');
			transitions.Append(ids[source].ToString(CultureInfo.InvariantCulture)).Append(' ')
				.Append(ids[target].ToString(CultureInfo.InvariantCulture)).Append(' ').Append(label).Append('\n');
		}
	}
}

var graph = new StringBuilder();
graph.Append("INIT\n1\nUNSAFE\n");
if (unsafeLocation != null && ids.TryGetValue(unsafeLocation, out var unsafeId))
	graph.Append(unsafeId.ToString(CultureInfo.InvariantCulture)).Append('\n');
graph.Append("DISTRIBUTIONS\n").Append(distributions).Append("TRANSITIONS\n").Append(transitions).Append("END\n");
File.WriteAllText(graphFile, graph.ToString());
Console.WriteLine("Wrote " + ids.Count.ToString(CultureInfo.InvariantCulture) + " states.");
Console.WriteLine("Finished. Exiting.");
return 0;
