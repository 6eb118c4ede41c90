/*
 * Gathers the fixed GUIDs that identify the NSHA modelling formalism, the conversions that produce
 * or transform NSHA models, and the restrictions an NSHA model may be guaranteed to satisfy.
 * NSHAModel reports NSHAModellingFormalism as its formalism and tags serialization errors with it,
 * and the NSHAModellingFormalism component returns the same value as its Id. Guids compare by
 * value, so each entry must stay distinct and unchanged for comparisons against it to keep
 * matching.
 */
using System;

namespace Pelrifen.Automaton
{
  /// <summary>
  /// Fields are static readonly rather than const because Guid cannot be a compile-time constant;
  /// each value is built once, when the class is first initialized.
  /// </summary>
  public static class AutomatonComponents
  {
    // Modelling Formalisms: NSHA:
    public static readonly Guid NSHAModellingFormalism = new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A");

    // Conversions: Pelrifen -> NSHA:
    public static readonly Guid PelrifenToNSHAConversion = new Guid("EE9B756F-4AD5-4321-AEE7-A7CE562A73F2");
    // Conversions: NSHA -> NSHA:
    public static readonly Guid ExperimentInstantiationConversion = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
    public static readonly Guid DotExportConversion = new Guid("34F6DA68-FAC7-4984-B419-6D891B85FFB7");
    /// <summary>
    /// UnrollDistributions and UnrollContinuousDistributions below are separate values, so a
    /// comparison against one never matches the other.
    /// </summary>
    public static readonly Guid UnrollDistributionsConversion = new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
    public static readonly Guid DigitalClocksConversion = new Guid("874497E4-F535-4EA1-B13E-54B5E59C3F22");
    public static readonly Guid NSHAOptimizationConversion = new Guid("10D9051D-FA26-468F-B138-60F26C729037");
    public static readonly Guid UnrollContinuousDistributionsConversion = new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4");
    public static readonly Guid CompositionFlatteningConversion = new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7");
    /// <summary>
    /// The continuous and discrete nondeterministic-expression removals are likewise two
    /// independent identifiers.
    /// </summary>
    public static readonly Guid RemoveContinuousNondeterministicExpressionsConversion = new Guid("48CB372F-922C-4637-AC2A-25BD436D2233");
    public static readonly Guid RemoveDiscreteNondeterministicExpressionsConversion = new Guid("1368A6D0-059C-4268-AA13-D9F6FAF45C0C");
    /// <summary>
    /// These Remove conversions share names with the NoTimeBounds, NoInputEnablings and
    /// NoExitRewards restrictions below, but nothing in this class links them; each is a separate
    /// GUID.
    /// </summary>
    public static readonly Guid RemoveTimeBoundsConversion = new Guid("B39FBD0B-4D4C-4851-9DB3-8EFD608CD505");
    public static readonly Guid RemoveInputEnablingsConversion = new Guid("7889940B-1581-4F79-9EF5-23F080483EAF");
    public static readonly Guid RemoveExitRewardsConversion = new Guid("CBBE1BF4-B8A4-469F-850C-10788D3A8157");
    public static readonly Guid VariablesToLocationsConversion = new Guid("14323163-B374-4AEC-976A-49EBDFE9D458");

    // Restrictions: NSHA:
    public static readonly Guid NoNondeterministicExpressionsRestriction = new Guid("8321893D-7A11-4558-95C2-F09389B66EBC");
    /// <summary>
    /// Restrictions are plain identifiers as well; NSHAModel takes a set of restriction GUIDs as
    /// guaranteedRestrictions, and RemoveProperties passes the same Restrictions on to the new
    /// model.
    /// </summary>
    public static readonly Guid NoFiniteDistributionsRestriction = new Guid("F61C332A-5D90-4C48-B33C-F62D83FDFD28");
    public static readonly Guid NoInfiniteDistributionsRestriction = new Guid("A35F3177-F8FD-4394-AAC0-C73CD7815EB2");
    public static readonly Guid NoRatesRestriction = new Guid("A82853C1-F8FF-4BB4-9B37-54E38610549A");
    public static readonly Guid NoTimeProgressConditionsRestriction = new Guid("10C1A216-97D6-403A-BEFC-9C07DCDE2AD0");
    public static readonly Guid NoRealVariablesRestriction = new Guid("5136AE43-4330-4CEE-B885-5E147D1BAB07");
    public static readonly Guid NoClockVariablesRestriction = new Guid("72EDE887-BAEB-4DE2-81E5-7B10F338D9ED");
    public static readonly Guid NoContinuousVariablesRestriction = new Guid("5ADAFE1F-B5C0-4C1A-A779-B1B0FA9D5E1E");
    public static readonly Guid NoOpenClockConstraintsRestriction = new Guid("CF554B32-3EE4-4A21-9BF3-EED1C3E103E0");
    public static readonly Guid NoDiagonalClockConstraintsRestriction = new Guid("C3BBD49E-B940-4BA0-81A5-C0F9043C457A");
    public static readonly Guid OnlyIntegerClockConstraintsRestriction = new Guid("86DEE8DE-E2AB-4C3A-9586-A7B20E109AEA");
    /// <summary>
    /// The ClockAndContinuous variants differ from the clock-only restrictions above, so an
    /// equality check for one does not match the other.
    /// </summary>
    public static readonly Guid NoOpenClockAndContinuousConstraintsRestriction = new Guid("B7695321-F0D3-4641-B0BD-B8324953AF59");
    public static readonly Guid NoDiagonalClockAndContinuousConstraintsRestriction = new Guid("E62A31E6-13C8-441B-B76A-0291100343F9");
    public static readonly Guid OnlyIntegerClockAndContinuousConstraintsRestriction = new Guid("F2DB54A7-9D40-4929-9358-B8551F9AC049");
    public static readonly Guid NoUserDefinedFunctionsRestriction = new Guid("790DD03D-4814-42D2-8B2A-2C6F6F276DEA");
    public static readonly Guid NoBranchRewardsRestriction = new Guid("0BCB5E18-8785-47FA-99B9-BCDCFD1CE255");
    public static readonly Guid NoExitRewardsRestriction = new Guid("753D1EDF-14F8-49E7-800E-37031F09FF0E");
    public static readonly Guid NoRateRewardsRestriction = new Guid("0D4CBEA7-FCBB-4725-B5F0-19C2D3A1A07D");
    public static readonly Guid NoBoolVariablesRestriction = new Guid("54F0BF61-B232-45EB-92AC-B8FD708CCB48");
    public static readonly Guid NoCompositeTypesRestriction = new Guid("464D9391-ECD8-4445-B4BC-06E0B5C0BBDF");
    public static readonly Guid NoTimeBoundsRestriction = new Guid("B54B579C-91D9-48D0-BA6C-D56C3E8BF00C");
    public static readonly Guid NoInputEnablingsRestriction = new Guid("B4CB48A3-77EC-4365-B53F-7009687EBC9C");
  }
}
