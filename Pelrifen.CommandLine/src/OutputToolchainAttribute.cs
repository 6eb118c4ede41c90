using System;
using Pelrifen.Modularity;

namespace Pelrifen.CommandLine
{
	/// <summary>
	/// A marker attribute for properties that are <see cref="Toolchain"/>s that contain an <see cref="IToolchain{TResultType,TInputType}.OutputType"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class OutputToolchainAttribute : Attribute
	{
	}
}
