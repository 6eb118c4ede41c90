using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Pelrifen
{
	/// <summary>
	/// Describes the machine that the program runs on, for the reports of results.
	/// </summary>
	public static class SystemInformation
	{
		public static string Processors
		{
			get
			{
				string model = null;
				try
				{
					if (File.Exists("/proc/cpuinfo"))
						model = File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name", StringComparison.Ordinal)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
				}
				catch (IOException) { }
				return Environment.ProcessorCount + " × " + (model ?? RuntimeInformation.ProcessArchitecture.ToString());
			}
		}

		/// <summary>
		/// The memory installed, in bytes.
		/// </summary>
		public static long InstalledMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

		public static string OperatingSystem => RuntimeInformation.OSDescription;

		public static string Runtime => RuntimeInformation.FrameworkDescription;
	}
}
