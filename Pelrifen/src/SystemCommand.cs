/*
 * Runs an executable without a shell or window and returns its whole standard output, decoded as
 * UTF-8, once that stream closes. Standard error is read in the background and dropped.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Pelrifen {
	public static class SystemCommand {
		public static async Task<string> Run(string command, string args) {
			var info = new ProcessStartInfo(command, args) {
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				UseShellExecute = false,
				StandardOutputEncoding = Encoding.UTF8,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			using (Process p = Process.Start(info)) {
				// Reading standard error asynchronously keeps the child from blocking on a full
				// error pipe while standard output is read to the end.
				p.BeginErrorReadLine();

				return await p.StandardOutput.ReadToEndAsync();
			}
		}
	}
}
