/*
 * Tests core support code: JSON serialisation with context values, exact rationals, defaults files
 * for configuration, interval bounds and sets, normal distribution tails and small utility
 * routines. Scaled and Holder together show context values at work. Holder pushes a scale of 10
 * only around writing or reading its item. Scaled multiplies or divides by that scale, and the
 * value is gone again when the using block ends.
 */
using System.Globalization;
using Pelrifen.Serialization;
using Xunit;

namespace Pelrifen.Tests;

public class CoreTests
{
	/// <summary>
	/// Writes its value in primitive mode and reads back the scale that the enclosing object
	/// pushes as a context value while it is being written or read.
	/// </summary>
	public sealed class Scaled : ISerializable
	{
		public double Value;
		/// <summary>
		/// The test passes only if the throwing GetObjectData(ISerializer) is never used, which a
		/// non-null type here ensures. The value is written as a double through the ContextHandler
		/// overload.
		/// </summary>
		public Type SerializationType => typeof(double);
		/// <summary>
		/// A Value of 2.5 under the scale 10 gives 25, the bare number found in the JSON.
		/// </summary>
		public object GetObjectData(ContextHandler handler) => Value * (double)handler.GetContextValue("scale");
		public void GetObjectData(ISerializer serializer) => throw new InvalidOperationException();
		/// <summary>
		/// Dividing by the same scale restores the value: 25 read under 10 gives 2.5.
		/// </summary>
		public static Scaled Deserialize(double value, ContextHandler handler, Location location) => new() { Value = value / (double)handler.GetContextValue("scale") };
	}

	/// <summary>
	/// A null SerializationType makes Holder an object with members ratio and item. The constructor
	/// taking an IDeserializer reads the same keys that GetObjectData(ISerializer) writes.
	/// </summary>
	public sealed class Holder : ISerializable
	{
		public Rational Ratio;
		public Scaled Item;
		public Holder() { }
		public Holder(IDeserializer deserializer, Location location)
		{
			Ratio = deserializer.GetValue<Rational>("ratio");
			// Ratio is read before the push and so sees no scale. Disposing the handle removes the
			// scale, which the assert below checks.
			using (deserializer.PushContextValue("scale", 10.0))
				Item = deserializer.GetValue<Scaled>("item");
			Assert.False(deserializer.HasContextValue("scale"));
		}
		public Type SerializationType => null;
		public object GetObjectData(ContextHandler handler) => throw new InvalidOperationException();
		public void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("ratio", Ratio);
			// This mirrors the reading side, so the scale on writing and reading is the same and
			// the value round-trips.
			using (serializer.PushContextValue("scale", 10.0))
				serializer.AddValue("item", Item);
			Assert.False(serializer.HasContextValue("scale"));
		}
	}

	[Fact]
	public void JsonRoundTripInObjectAndPrimitiveMode()
	{
		// The Rational becomes an object with num and den, while the Scaled item becomes the
		// number 25.
		var json = JsonSerializer.Serialize(new Holder { Ratio = new Rational(3, 4), Item = new Scaled { Value = 2.5 } });
		Assert.Equal("{\"ratio\":{\"num\":3,\"den\":4},\"item\":25}", json);
		var back = JsonDeserializer.Deserialize<Holder>(json);
		Assert.Equal(new Rational(3, 4), back.Ratio);
		Assert.Equal(2.5, back.Item.Value);
	}

	/// <summary>
	/// The checks are: -1/2 lies below -1/3; 1 divided by -2 gives -1/2; dividing by zero throws;
	/// (-3/2)^-3 = (-2/3)^3 = -8/27; the decimal 1.5 is exactly 3/2; ToString and Parse round-trip;
	/// and 999999999999999/2 prints as a full decimal.
	/// </summary>
	[Fact]
	public void RationalsStayExact()
	{
		Assert.True(new Rational(-1, 2) < new Rational(-1, 3));
		Assert.Equal(new Rational(-1, 2), 1L / new Rational(-2));
		Assert.Throws<DivideByZeroException>(() => 1L / Rational.Zero);
		Assert.Equal(new Rational(-8, 27), Rational.Pow(new Rational(-3, 2), -3));
		Assert.Equal(new Rational(3, 2), new Rational(1.5m));
		Assert.Equal(new Rational(1, 3), Rational.Parse(new Rational(1, 3).ToString()));
		Assert.Equal("499999999999999.5", new Rational(999999999999999L, 2).ToString());
	}

	[Fact]
	public void ConfigurationReadsDefaultsFile()
	{
		// Configuration.Get("CoreTest") reads CoreTest.defaults from the application base
		// directory, so the file must be written there first. JSON values come back as bool, int,
		// string and string array, and an absent key gives null.
		TestSetup.Initialize();
		File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "CoreTest.defaults"), "{ \"flag\": true, \"count\": 7, \"name\": \"x\", \"list\": [\"a\", \"b\"] }");
		var c = Configuration.Get("CoreTest");
		Assert.Equal(true, c["flag"]);
		Assert.Equal(7, c["count"]);
		Assert.Equal("x", c["name"]);
		Assert.Equal(new[] { "a", "b" }, (string[])c["list"]);
		Assert.Null(c["missing"]);
	}

	/// <summary>
	/// In "[1, ∞)" the square bracket makes the lower bound inclusive. An inclusive lower bound at
	/// 1 sorts before an exclusive one. An exclusive upper bound at 1 is below an inclusive lower
	/// bound at 1, but two inclusive bounds at 1 are not, because both admit 1.
	/// </summary>
	[Fact]
	public void IntervalsHonourInclusiveBounds()
	{
		Assert.True(DoubleInterval.TryParse("[1, ∞)", NumberStyles.Float, CultureInfo.InvariantCulture, out var i));
		Assert.True(i.LowerBound.IsInclusive);
		Assert.True(double.IsPositiveInfinity(i.UpperBound.Value));
		Assert.True(new DoubleLowerBound(1, true) < new DoubleLowerBound(1, false));
		Assert.True(new DoubleUpperBound(1, false) < new DoubleLowerBound(1, true));
		Assert.False(new DoubleUpperBound(1, true) < new DoubleLowerBound(1, true));
		Assert.Equal("(-∞", new Int32LowerBound(int.MinValue, false).ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Both sets first hold the points 0 and 2, then must become empty after intersecting with the
	/// empty interval.
	/// </summary>
	[Fact]
	public void IntervalSetsIntersectedWithEmptyAreEmpty()
	{
		var ints = new Int32IntervalSet(new Int32Interval(0));
		ints.UnionWith(new Int32Interval(2));
		ints.IntersectWith(Int32Interval.Empty);
		Assert.True(ints.IsEmpty);
		var doubles = new DoubleIntervalSet(new DoubleInterval(0));
		doubles.UnionWith(new DoubleInterval(2));
		doubles.IntersectWith(DoubleInterval.Empty);
		Assert.True(doubles.IsEmpty);
	}

	[Fact]
	public void NormalCdfTailsBeyondFour()
	{
		// erfc(5) is about 1.5e-12, so the absolute tolerance 1e-24 checks it to about twelve
		// significant digits.
		Assert.Equal(1.5374597944280351e-12, NormalCDF.erfc(5), 1e-24);
		Assert.Equal(0.056140992743822594, NormalCDF.erfcx(10), 1e-14);
	}

	[Fact]
	public void UtilitiesNestFormatStrings()
	{
		// The inner format fills placeholder {0} of the outer one. The outer {1} is renumbered
		// after the inner placeholders, and the escaped {{a}} keeps its braces. The arguments 3,
		// "x" and "y" therefore give "iteration 3 (x)" and "y".
		var nested = Utilities.NestFormatString("Property \"{{a}}\": {0}, {1}", "iteration {0} ({1})", 2);
		Assert.Equal("Property \"{a}\": iteration 3 (x), y", string.Format(nested, 3, "x", "y"));
		Assert.Equal(10, Utilities.Choose(5, 2));
		// Log returns the exact integer logarithm, 3 for 8 = 2^3, and null when 6 is not a power
		// of 2.
		Assert.Equal(3, Utilities.Log(2, 8));
		Assert.Null(Utilities.Log(2, 6));
		var combination = new int[2];
		// Starts at the all-zero combination and counts each step IncrementCombination makes until
		// it returns false, two combinations in total.
		int count = 1;
		while (Utilities.IncrementCombination(combination, i => i)) count++;
		Assert.Equal(2, count);
		Assert.True(Equality.UnsequencedEquals(new[] { 1, 2, 2 }, new[] { 2, 1, 2 }));
		Assert.False(Equality.UnsequencedEquals(new[] { 1, 2, 2 }, new[] { 2, 1, 1 }));
		Assert.Equal(Hashing.GetHashCodeUnorderedBag(new[] { 1, 2 }), Hashing.GetHashCodeUnorderedBag(new[] { 2, 1 }));
	}
}
