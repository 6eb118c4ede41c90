/*
 * Declares the CPU vendor, native capability flags and native run outcome enums, plus the public
 * floating-point unit, precision and rounding choices, which carry Description attributes for
 * display.
 */
using System;
using System.Runtime;

namespace Pelrifen.ModelChecking
{
	internal enum CpuVendor
	{
		Other,
		Intel,
		AMD,
	}

	/// <summary>
	/// Each member is a single bit, so Basic | AVX512 = 3 records both capabilities and None (0)
	/// records neither.
	/// </summary>
	[Flags]
	internal enum NativeSupport
	{
		None = 0,
		Basic = 1 << 0,
		AVX512 = 1 << 1,
	}

	/// <summary>
	/// Unlike IterationStatus, this has no Stuck outcome.
	/// </summary>
	internal enum NativeResult
	{
		Finished,
		Cancelled,
		Error,
	}

	public enum Fpu : byte
	{
		[System.ComponentModel.Description("Leave the choice to the compiler/JIT (default).")]
		Default,
		[System.ComponentModel.Description("Use the x87 floating-point instructions.")]
		X87,
		[System.ComponentModel.Description("Use SSE floating-point instructions.")]
		SSE,
		[System.ComponentModel.Description("Use AVX-512 floating-point instructions. Requires a CPU supporting the AVX-512 F and DQ instruction sets.")]
		AVX512,
	}

	public enum FpPrecision : byte
	{
		[System.ComponentModel.Description("64-bit double precision.")]
		Double,
		[System.ComponentModel.Description("80-bit extended precision (only with the x87 instruction set).")]
		Extended,
		[System.ComponentModel.Description("32-bit single precision.")]
		Single,
	}

	public enum FpRounding : byte
	{
		[System.ComponentModel.Description("Round to nearest, ties to even (default).")]
		Default,
		[System.ComponentModel.Description("Round to safe results depending on the operation and its context.")]
		Safe,
	}
}
