/*
 * Loads a small two-kernel dataflow description in XML through the input toolchain and checks the
 * automata network built from it. It also checks an exact model-checking result, a model whose
 * only process is a detector, and the errors reported for broken input. The tests vary the shared
 * TwoProcesses text by string replacement, so each replacement depends on the exact text of that
 * constant.
 */
using System.Text.Json.Nodes;
using Pelrifen.Automaton;
using Pelrifen.Xsadf;
using Xunit;

namespace Pelrifen.Tests;

public class XsadfTests
{
	const string TwoProcesses = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<sdf3 type=""sadf"" version=""1.0"">
  <sadf name=""two"">
    <structure>
      <kernel name=""A""/>
      <kernel name=""B""/>
      <channel name=""c"" type=""data"" source=""A"" destination=""B""/>
    </structure>
    <properties>
      <kernel_properties kernel=""A"" cost_rate=""1"">
        <scenario name=""s"" cost_rate=""2"">
          <profile execution_time=""det(2)""/>
          <produce channel=""c"" tokens=""1""/>
        </scenario>
      </kernel_properties>
      <kernel_properties kernel=""B"">
        <scenario name=""s"">
          <profile execution_time=""3"" weight=""1""/>
          <profile execution_time=""4"" weight=""3""/>
          <consume channel=""c"" tokens=""1""/>
        </scenario>
      </kernel_properties>
      <channel_properties channel=""c"" number_of_initial_tokens=""0"" buffer_size=""2""/>
    </properties>
    <model_checking>
      <firing_prob name=""bFires"" type=""max"" process=""B"" time_bound=""10""/>
    </model_checking>
  </sadf>
</sdf3>";

	[Fact]
	public void TwoProcessesConvertToAutomata()
	{
		var errors = new Errors();
		var model = (NSHAModel)TestSetup.Load(XsadfComponents.XsadfInputToolchain, "two.xsadf", TwoProcesses, errors);
		Assert.Empty(errors.Real);
		var network = model.AutomataNetwork;
		// The kernels are expected as automata named A and B, in that order, and the channel c as
		// a global variable.
		Assert.Equal(new[] { "A", "B" }, network.AutomataComposition.Automata.Select(a => a.Automaton.Name));
		Assert.Contains(network.GlobalVariables, v => v.Name == "c");
		// Assert.All also passes on an empty list, so this checks only that any property present
		// is named bFires.
		Assert.All(network.Properties, p => Assert.Equal("bFires", p.Name));
	}

	[Fact]
	public void McstaChecksWholeTimesExactly()
	{
		// Whole execution times and bounds are exact, so the clock constraints are integer: B ends at 2 + 3 with 1/4, else at 2 + 4.
		var model = TwoProcesses.Replace("time_bound=\"10\"/>", "time_bound=\"10\"/><firing_prob name=\"b5\" type=\"max\" process=\"B\" time_bound=\"5\"/>");
		// The tool's data field is itself JSON text, so it is parsed again to reach the inner
		// array.
		var data = JsonNode.Parse((string)LanguageServerToolTests.RunTool("mcsta (check)", "two.xsadf", model)["data"])!["data"]!.AsArray();
		// Within 10, B ends at 5 or 6 either way, giving 1; within 5, only the profile of weight 1
		// out of 1 + 3 fits, giving 0.25.
		Assert.Equal(new[] { 1, 0.25 }, data.Where(d => d!["property"] != null).Select(d => (double)d!["value"]!));
	}

	[Fact]
	public void DetectorAloneConverts()
	{
		// The detector is the first process, so the network is still empty when its sync vectors are placed.
		const string model = @"<sdf3><sadf name=""d""><structure><detector name=""D""/></structure><properties>
<detector_properties detector=""D""><subscenario name=""a""><profile execution_time=""1""/></subscenario>
<markov_chain initial_state=""s""><state name=""s"" subscenario=""a""><transition destination=""s"" weight=""1""/></state></markov_chain>
</detector_properties></properties></sadf></sdf3>";
		var errors = new Errors();
		var network = ((NSHAModel)TestSetup.Load(XsadfComponents.XsadfInputToolchain, "d.xsadf", model, errors)).AutomataNetwork;
		Assert.Empty(errors.Real);
		Assert.NotEmpty(network.AutomataComposition.Automata);
	}

	[Fact]
	public void SchemaViolationIsReported()
	{
		var errors = new Errors();
		// Renaming the name attribute breaks the schema, so Load returns null and an error
		// mentions name.
		Assert.Null(TestSetup.Load(XsadfComponents.XsadfInputToolchain, "bad.xsadf", TwoProcesses.Replace("<kernel name=\"B\"/>", "<kernel nom=\"B\"/>"), errors));
		Assert.Contains(errors.Real, e => e.Message.Contains("name"));
		// The error list is shared, so later checks also see earlier errors; each check still
		// looks for its own message.
		Assert.Null(TestSetup.Load(XsadfComponents.XsadfInputToolchain, "bad.xsadf", TwoProcesses.Replace("channel_properties channel=\"c\"", "channel_properties channel=\"x\""), errors));
		Assert.Contains(errors.Real, e => e.Message.Contains("No channel x"));
		// Dropping the closing root tag makes the XML malformed, and only the null result is
		// checked.
		Assert.Null(TestSetup.Load(XsadfComponents.XsadfInputToolchain, "bad.xsadf", TwoProcesses.Replace("</sdf3>", ""), errors));
	}
}
