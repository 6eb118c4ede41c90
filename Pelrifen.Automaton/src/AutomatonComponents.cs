/*
 * Registers a plugin that supplies the automaton components: the NSHA modelling formalism, the
 * JANI input formalism, the JANI input and output toolchains, model conversions and model
 * restrictions. Each component kind has a public Guid constant here, and NSHAModellingFormalism
 * and NSHAModel read their identifiers from these constants. The only instance is the static
 * Plugin field, because the constructor is private. The Components iterator builds a new instance
 * of every component type each time it is enumerated, in a fixed order grouped by kind.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.Automaton;

public sealed class AutomatonComponents : IPlugin
{
    /// <summary>
    /// Identifier of the NSHA formalism; NSHAModellingFormalism.Id and NSHAModel.ModellingFormalism
    /// both return this value, so a model is tied to its formalism only through this Guid.
    /// </summary>
    public static readonly Guid NSHAModellingFormalism = new("628230BA-EEC7-4C5B-A94B-BA05B96A854A");
    /// <summary>
    /// Returned as InputFormalism by NSHAModellingFormalism, which links NSHA models to JANI input.
    /// </summary>
    public static readonly Guid JaniInputFormalism = new("08D31D85-FC23-4D84-A5C2-3D6658A5820B");
    public static readonly Guid JaniInputToolchain = new("324BD7BC-D521-4683-97A6-F322A880558C");
    public static readonly Guid JaniOutputToolchain = new("5AB4382B-8DE9-416A-97BC-B5CBAC4D1F04");
    public static readonly Guid PelrifenToNSHAConversion = new("EE9B756F-4AD5-4321-AEE7-A7CE562A73F2");

    /// <summary>
    /// Identifiers of conversions that change a model's structure or export it, such as flattening
    /// a composition or unrolling distributions.
    /// </summary>
    public static readonly Guid ExperimentInstantiationConversion = new("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
    public static readonly Guid DotExportConversion = new("34F6DA68-FAC7-4984-B419-6D891B85FFB7");
    public static readonly Guid UnrollDistributionsConversion = new("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
    public static readonly Guid DigitalClocksConversion = new("874497E4-F535-4EA1-B13E-54B5E59C3F22");
    public static readonly Guid NSHAOptimizationConversion = new("10D9051D-FA26-468F-B138-60F26C729037");
    public static readonly Guid UnrollContinuousDistributionsConversion = new("CAE97978-4436-443A-BE7B-B5B1A1F869D4");
    public static readonly Guid CompositionFlatteningConversion = new("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7");

    /// <summary>
    /// Identifiers of conversions that each remove one construct, so that the converted model can
    /// satisfy the matching restriction below.
    /// </summary>
    public static readonly Guid RemoveContinuousNondeterministicExpressionsConversion = new("48CB372F-922C-4637-AC2A-25BD436D2233");
    public static readonly Guid RemoveDiscreteNondeterministicExpressionsConversion = new("1368A6D0-059C-4268-AA13-D9F6FAF45C0C");
    public static readonly Guid RemoveTimeBoundsConversion = new("B39FBD0B-4D4C-4851-9DB3-8EFD608CD505");
    public static readonly Guid RemoveInputEnablingsConversion = new("7889940B-1581-4F79-9EF5-23F080483EAF");
    public static readonly Guid RemoveExitRewardsConversion = new("CBBE1BF4-B8A4-469F-850C-10788D3A8157");
    public static readonly Guid VariablesToLocationsConversion = new("14323163-B374-4AEC-976A-49EBDFE9D458");

    /// <summary>
    /// Identifiers of restrictions; a model carries a set of such Guids, and NSHAModel passes its
    /// guaranteedRestrictions on to the base class.
    /// </summary>
    public static readonly Guid NoNondeterministicExpressionsRestriction = new("8321893D-7A11-4558-95C2-F09389B66EBC");
    public static readonly Guid NoFiniteDistributionsRestriction = new("F61C332A-5D90-4C48-B33C-F62D83FDFD28");
    public static readonly Guid NoInfiniteDistributionsRestriction = new("A35F3177-F8FD-4394-AAC0-C73CD7815EB2");
    public static readonly Guid NoRatesRestriction = new("A82853C1-F8FF-4BB4-9B37-54E38610549A");
    public static readonly Guid NoTimeProgressConditionsRestriction = new("10C1A216-97D6-403A-BEFC-9C07DCDE2AD0");
    public static readonly Guid NoRealVariablesRestriction = new("5136AE43-4330-4CEE-B885-5E147D1BAB07");
    public static readonly Guid NoClockVariablesRestriction = new("72EDE887-BAEB-4DE2-81E5-7B10F338D9ED");
    public static readonly Guid NoContinuousVariablesRestriction = new("5ADAFE1F-B5C0-4C1A-A779-B1B0FA9D5E1E");
    public static readonly Guid NoOpenClockConstraintsRestriction = new("CF554B32-3EE4-4A21-9BF3-EED1C3E103E0");
    public static readonly Guid NoDiagonalClockConstraintsRestriction = new("C3BBD49E-B940-4BA0-81A5-C0F9043C457A");
    public static readonly Guid OnlyIntegerClockConstraintsRestriction = new("86DEE8DE-E2AB-4C3A-9586-A7B20E109AEA");
    public static readonly Guid NoOpenClockAndContinuousConstraintsRestriction = new("B7695321-F0D3-4641-B0BD-B8324953AF59");
    public static readonly Guid NoDiagonalClockAndContinuousConstraintsRestriction = new("E62A31E6-13C8-441B-B76A-0291100343F9");
    public static readonly Guid OnlyIntegerClockAndContinuousConstraintsRestriction = new("F2DB54A7-9D40-4929-9358-B8551F9AC049");
    public static readonly Guid NoUserDefinedFunctionsRestriction = new("790DD03D-4814-42D2-8B2A-2C6F6F276DEA");
    public static readonly Guid NoBranchRewardsRestriction = new("0BCB5E18-8785-47FA-99B9-BCDCFD1CE255");
    public static readonly Guid NoExitRewardsRestriction = new("753D1EDF-14F8-49E7-800E-37031F09FF0E");
    public static readonly Guid NoRateRewardsRestriction = new("0D4CBEA7-FCBB-4725-B5F0-19C2D3A1A07D");
    public static readonly Guid NoBoolVariablesRestriction = new("54F0BF61-B232-45EB-92AC-B8FD708CCB48");
    public static readonly Guid NoCompositeTypesRestriction = new("464D9391-ECD8-4445-B4BC-06E0B5C0BBDF");
    public static readonly Guid NoTimeBoundsRestriction = new("B54B579C-91D9-48D0-BA6C-D56C3E8BF00C");
    public static readonly Guid NoInputEnablingsRestriction = new("B4CB48A3-77EC-4365-B53F-7009687EBC9C");

    /// <summary>
    /// Single shared instance; callers reach the plugin through this field as an IPlugin.
    /// </summary>
    public static readonly IPlugin Plugin = new AutomatonComponents();

    /// <summary>
    /// Private, so Plugin stays the only instance.
    /// </summary>
    private AutomatonComponents()
    {
    }

    /// <summary>
    /// The plugin's own identifier; it is parsed again on each read but the value never changes,
    /// and it differs from every component Guid above.
    /// </summary>
    public Guid Id => new("6266BE35-6AA8-4692-987C-7F604C9CC238");

    /// <summary>
    /// An iterator, so no component exists until enumeration, and each enumeration returns fresh
    /// objects rather than cached ones.
    /// </summary>
    public IEnumerable<IComponent> Components
    {
        get
        {
            // Formalisms and toolchains come first, then the structural conversions, then the
            // removal conversions, then the restrictions.
            yield return new NSHAModellingFormalism();
            yield return new JaniInputFormalism();
            yield return new JaniInputToolchain();
            yield return new JaniOutputToolchain();

            yield return new ExperimentInstantiationConversion();
            yield return new DotExportConversion();
            yield return new UnrollDistributionsConversion();
            yield return new DigitalClocksConversion();
            yield return new NSHAOptimizationConversion();
            yield return new UnrollContinuousDistributionsConversion();
            yield return new CompositionFlatteningConversion();

            // Removal conversions, each paired by name with a restriction yielded further down.
            yield return new RemoveContinuousNondeterministicExpressionsConversion();
            yield return new RemoveDiscreteNondeterministicExpressionsConversion();
            yield return new RemoveTimeBoundsConversion();
            yield return new RemoveInputEnablingsConversion();
            yield return new RemoveExitRewardsConversion();
            yield return new VariablesToLocationsConversion();

            // Restriction components, in the same order as their Guid constants.
            yield return new NoNondeterministicExpressionsRestriction();
            yield return new NoFiniteDistributionsRestriction();
            yield return new NoInfiniteDistributionsRestriction();
            yield return new NoRatesRestriction();
            yield return new NoTimeProgressConditionsRestriction();
            yield return new NoRealVariablesRestriction();
            yield return new NoClockVariablesRestriction();
            yield return new NoContinuousVariablesRestriction();
            yield return new NoOpenClockConstraintsRestriction();
            yield return new NoDiagonalClockConstraintsRestriction();
            yield return new OnlyIntegerClockConstraintsRestriction();
            yield return new NoOpenClockAndContinuousConstraintsRestriction();
            yield return new NoDiagonalClockAndContinuousConstraintsRestriction();
            yield return new OnlyIntegerClockAndContinuousConstraintsRestriction();
            yield return new NoUserDefinedFunctionsRestriction();
            yield return new NoBranchRewardsRestriction();
            yield return new NoExitRewardsRestriction();
            yield return new NoRateRewardsRestriction();
            yield return new NoBoolVariablesRestriction();
            yield return new NoCompositeTypesRestriction();
            yield return new NoTimeBoundsRestriction();
            yield return new NoInputEnablingsRestriction();
        }
    }
}
