/*
 * Writes messages, errors and results to the console and, while an OperationState is bound, keeps
 * a three-line area (a blank line, a progress bar and a status line) that is redrawn in place as
 * the state's properties change. One shared instance holds all drawing state, and its console
 * writes are made under a single lock. Each message or result first brings the bound state's
 * display up to date, then marks the area as closed, so the next progress update reserves a fresh
 * area below. BindToConsole starts the display and disposing its result ends it. When output is
 * redirected, no progress or status is drawn.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.CommandLine
{
	public sealed class ConsoleOutputHandler : IErrorHandler
	{
		#region Instance
		/// <summary>
		/// The only instance, since the constructor is private.
		/// </summary>
		public static readonly ConsoleOutputHandler Instance = new ConsoleOutputHandler();
		#endregion

		private readonly Object lockObj = new Object();
		/// <summary>
		/// Restarted on each bind; it feeds the elapsed-time label and the one-second bar refresh.
		/// </summary>
		private Stopwatch timer = new Stopwatch();
		private string lastStatus = String.Empty;
		/// <summary>
		/// Tells whether the status area is still the last output and can be redrawn in place. Its
		/// starting value makes the first message begin with a line break.
		/// </summary>
		private OutputType lastOutput = OutputType.StatusOrProgress;
		private readonly Boolean outputRedirected;
		/// <summary>
		/// Stays -1, and stepsPerTenPercent stays 0, until InitializeNewStatusDisplay first runs; a
		/// zero step count forces that setup on the first progress draw.
		/// </summary>
		private Int32 consoleBufferWidth = -1;
		/// <summary>
		/// Number of bar steps already drawn, out of 10 * stepsPerTenPercent.
		/// </summary>
		private Int32 currentProgress;
		private Int32 stepsPerTenPercent;
		private readonly Char tickMark;
		private ConsoleColor highlightColor = ConsoleColor.White;
		private OperationState boundOperationState;
		/// <summary>
		/// Elapsed milliseconds at the last bar redraw, used to redraw at least once a second so
		/// the time label keeps moving.
		/// </summary>
		private Int64 lastProgress;

		private enum OutputType
		{
			Message = 0,
			StatusOrProgress = 1
		}

		public Boolean AllowColorizedOutput
		{ get; set; }

		public const Int32 UpdatePeriod = 250;

		/// <summary>
		/// Columns kept free of ticks when sizing the bar, for the time label and the percent
		/// labels.
		/// </summary>
		private const Int32 spaceForNumbersAndTime = 30;

		private ConsoleOutputHandler()
		{
			// Uses a non-ASCII tick only when the console encoding is a Unicode one, and a plain
			// '.' otherwise.
			tickMark = (System.Console.OutputEncoding.EncodingName == System.Text.Encoding.Unicode.EncodingName ||
				System.Console.OutputEncoding.EncodingName == System.Text.Encoding.UTF8.EncodingName ||
				System.Console.OutputEncoding.EncodingName == System.Text.Encoding.UTF32.EncodingName) ?
				'\u0387' : '.';

			// Probes for a real console by moving the cursor one column. If the cursor does not
			// move or the call throws, output counts as redirected. Otherwise the cursor is put
			// back and colour is enabled.
			try
			{
				Int32 left = System.Console.CursorLeft;
				System.Console.SetCursorPosition(System.Console.CursorLeft + 1, System.Console.CursorTop);
				if (System.Console.CursorLeft == left)
				{
					outputRedirected = true;
				}
				else
				{
					System.Console.SetCursorPosition(left, System.Console.CursorTop);
					outputRedirected = false;
					AllowColorizedOutput = true;
				}
			}
			catch
			{
				outputRedirected = true;
			}
		}

		public void WriteErrorMessage(String identifier, String message, Severity severity = Severity.Error, String location = null)
		{
			String str = (location == null ? String.Empty : CleanString(location) + ": ") +
				(severity.Format(location == null)).ToString() + ": " +
				(identifier.Length == 0 ? String.Empty : " ") + identifier + CleanString(message);
			// Braces are doubled because WriteMessage passes the text as a composite format
			// string.
			str = str.Replace("{", "{{").Replace("}", "}}");
			WriteMessage(str);
		}
		public void WriteMessage(String format, params Object[] args)
		{
			lock (this.lockObj)
			{
				if (this.boundOperationState != null)
				{
					this.OperationStatePropertyChangedHandler(this.boundOperationState);
				}
				if (this.lastOutput == OutputType.StatusOrProgress) // Close the progress output from the last terminal line
				{
					System.Console.WriteLine();
				}
				System.Console.WriteLine(format, args);
				this.lastOutput = OutputType.Message;
			}
		}


		void IErrorHandler.Add(IError error)
		{
			String str = CleanString(error.ToString());
			str = str.Replace("{", "{{").Replace("}", "}}");
			WriteMessage(str);
		}

		internal IDisposable BindToConsole(OperationState state)
		{
			Boolean previousCursorState = true;
			lock (this.lockObj)
			{
				// Only one state can be bound at a time.
				if (this.boundOperationState != null)
				{
					throw new InvalidOperationException();
				}
				this.boundOperationState = state;
				this.currentProgress = 0;
				this.lastStatus = String.Empty;
				this.timer.Restart();

				if (!outputRedirected)
				{
					try
					{ previousCursorState = System.Console.CursorVisible; }
					catch (PlatformNotSupportedException)
					{ previousCursorState = true; }
					System.Console.CursorVisible = false;
				}
				// Reserves the three lines before the first draw. The null-args call then draws
				// both bar and status.
				this.InitializeNewStatusDisplay();
				this.OperationStatePropertyChangedHandler(state);
			}
			state.PropertyChanged += OperationStatePropertyChangedHandler;
			return new Disposer(delegate
			{
				state.PropertyChanged -= OperationStatePropertyChangedHandler;
				lock (this.lockObj)
				{
					// A last redraw leaves the final progress and status on screen before the
					// state is released.
					this.OperationStatePropertyChangedHandler(state);
					this.boundOperationState = null;

					if (!outputRedirected)
					{
						System.Console.CursorVisible = previousCursorState;
					}
				}
			});

		}

		private void OperationStatePropertyChangedHandler(Object sender, PropertyChangedEventArgs? e = null)
		{
			if (!(sender is OperationState state) || this.outputRedirected)
			{
				return;
			}
			Boolean updateProgress = false;
			// A null e means a full refresh, as done by WriteMessage, WriteResults and the
			// disposer.
			if (e == null || e.PropertyName == nameof(state.Progress))
			{
				lock (this.lockObj)
				{
					if (AssertConsoleDimensions())
					{
						this.currentProgress = 0;
					}
					// Converts progress to bar steps. For example, an 80-column window gives width
					// 79 and 5 steps per ten percent, so 50 steps in all, and Progress 0.37
					// becomes step 18.
					Int32 progress = (Int32)(state.Progress * this.stepsPerTenPercent * 10);
					if (progress != this.currentProgress || (this.lastOutput == OutputType.StatusOrProgress && this.timer.ElapsedMilliseconds - this.lastProgress >= 1000))
					{
						this.lastProgress = this.timer.ElapsedMilliseconds;

						// A message written since the last draw, or no setup yet, means a fresh
						// area must be reserved. The step count may then change, so progress is
						// recomputed and the status is forced to redraw.
						if (this.lastOutput != OutputType.StatusOrProgress || this.stepsPerTenPercent == 0)
						{
							this.InitializeNewStatusDisplay();
							updateProgress = true;
							progress = (Int32)(state.Progress * this.stepsPerTenPercent * 10);
						}
						// With the cursor just below the area, the bar sits two lines up and the
						// status one line up. Each draw ends with the cursor back below the area.
						System.Console.SetCursorPosition(0, System.Console.CursorTop - 2);
						this.WriteProgressBarSection(this.currentProgress, progress);
						this.currentProgress = progress;
						System.Console.SetCursorPosition(0, System.Console.CursorTop + 1);
						this.lastOutput = OutputType.StatusOrProgress;
					}
				}
			}
			if (updateProgress || e == null || this.lastOutput != OutputType.StatusOrProgress || e.PropertyName == nameof(state.Status))
			{
				lock (lockObj)
				{
					String str = state.Status ?? String.Empty;
					if (AssertConsoleDimensions() || this.lastStatus != str)
					{
						this.lastStatus = str;
						if (!updateProgress && this.lastOutput != OutputType.StatusOrProgress)
						{
							this.InitializeNewStatusDisplay();
						}
						System.Console.SetCursorPosition(0, System.Console.CursorTop - 1);
						System.Console.ResetColor();
						// Padding and cutting to exactly the buffer width overwrites any longer
						// earlier status.
						System.Console.WriteLine(CleanString(str).PadRight(this.consoleBufferWidth).Substring(0, this.consoleBufferWidth));
						this.lastOutput = OutputType.StatusOrProgress;
					}
				}
			}
		}

		public void WriteResults(String results, String prefixLine = null)
		{
			if (results == null)
			{
				throw new ArgumentNullException(nameof(results));
			}
			WriteResults(() => System.Console.WriteLine(results), prefixLine);
		}

		public void WriteResults(AnalysisDataSet results, String prefixLine = null)
		{
			if (results == null)
			{
				throw new ArgumentNullException(nameof(results));
			}
			WriteResults(() => results.Format(new ConsoleTextStream(), null), prefixLine);
		}

		private void WriteResults(Action writeResults, String prefixLine)
		{
			lock (this.lockObj)
			{
				if (this.boundOperationState != null)
				{
					this.OperationStatePropertyChangedHandler(this.boundOperationState);
				}

				System.Console.WriteLine();
				if (!String.IsNullOrEmpty(prefixLine))
				{
					System.Console.WriteLine(CleanString(prefixLine!));
				}

				writeResults();

				System.Console.WriteLine();
				// Closing the area makes the next progress update start a new one below the
				// results.
				this.lastOutput = OutputType.Message;
			}
		}

		private static String CleanString(String str)
		{
			return ConsoleTextStream.CleanString(str);
		}

		private Boolean AssertConsoleDimensions()
		{
			// One column less than the window, but never under 5. A change redraws the whole area
			// on a new block of lines.
			Int32 newConsoleWidth = Math.Max(System.Console.WindowWidth - 1, 5);
			if (consoleBufferWidth != newConsoleWidth)
			{
				InitializeNewStatusDisplay();
				return true;
			}
			return false;
		}

		private void InitializeNewStatusDisplay()
		{
			consoleBufferWidth = this.outputRedirected ? 160 : Math.Max(System.Console.WindowWidth - 1, 5);
			// Widths under 40 use 10 steps per ten percent, so a step equals one percent. Wider
			// consoles use, for example, (79 - 30) / 10 + 1 = 5 steps.
			stepsPerTenPercent = (consoleBufferWidth < 40) ? 10 : Math.Max(2, (consoleBufferWidth - spaceForNumbersAndTime) / 10 + 1);
			System.Console.WriteLine(); System.Console.WriteLine(); System.Console.WriteLine();

			// Picks white on dark backgrounds and black on light ones for the highlighted marks.
			switch (System.Console.BackgroundColor)
			{
				case ConsoleColor.Black:
				case ConsoleColor.DarkGreen:
				case ConsoleColor.DarkCyan:
				case ConsoleColor.DarkRed:
				case ConsoleColor.DarkMagenta:
				case ConsoleColor.DarkYellow:
				case ConsoleColor.DarkGray:
				case ConsoleColor.Blue: // Or any other color we do not expect.
				default:
					highlightColor = ConsoleColor.White; break;
				case ConsoleColor.Gray:
				case ConsoleColor.Green:
				case ConsoleColor.Cyan:
				case ConsoleColor.Red:
				case ConsoleColor.Magenta:
				case ConsoleColor.Yellow:
				case ConsoleColor.White:
					highlightColor = ConsoleColor.Black; break;
			}

			this.currentProgress = 0;
			this.lastOutput = OutputType.StatusOrProgress;
		}

		private void WriteProgressBarSection(Int32 start, Int32 end)
		{
			// A drop in progress or an out-of-range value draws nothing and keeps the current bar.
			if (start < 0 || start > end || end > 10 * this.stepsPerTenPercent)
			{
				return;
			}
			if (consoleBufferWidth < 40) // If narrower then 40 characters, print progress % in numbers, not in a growing bar.
			{
				// Narrow mode prints a number instead of a bar. For example, step 42 with 10 steps
				// per ten percent prints 42%.
				System.Console.Write(((Int32)(end * (10.0f / stepsPerTenPercent))).ToString(CultureInfo.InvariantCulture)); System.Console.WriteLine('%');
				return;
			}

			System.Console.Write('(');
			System.Console.Write(this.TimeToString());
			System.Console.Write(')');
			// Only the new part is drawn, starting at start's column. That is 8 (the 7-character
			// time label plus a space) plus start, plus one extra column per two-digit label
			// passed. For example, with 5 steps and start 7, it begins at column 16.
			System.Console.SetCursorPosition(8 + start + (start - 1) / stepsPerTenPercent, System.Console.CursorTop);
			for (Int32 i = start; i <= end; ++i)
			{
				if (i % stepsPerTenPercent == 0)
				{
					this.HighlightColour();
					System.Console.Write((i / stepsPerTenPercent * 10).ToString(CultureInfo.InvariantCulture)); // Progress percentage
					this.ResetColour();
				}
				else
				{
					// Only the newest tick is highlighted. Redrawing start in the next call turns
					// the old tick back to normal colour.
					if (i == end)
					{
						this.HighlightColour();
					}
					System.Console.Write(this.tickMark);
					if (i == end)
					{
						this.ResetColour();
					}
				}
			}
			// Pads with spaces to the buffer width so nothing from an earlier, longer line
			// remains.
			System.Console.WriteLine(String.Empty.PadRight(this.consoleBufferWidth - System.Console.CursorLeft));
		}

		private void HighlightColour()
		{
			if (this.AllowColorizedOutput)
			{
				System.Console.ForegroundColor = this.highlightColor;
			}
		}

		private void ResetColour()
		{
			if (this.AllowColorizedOutput)
			{
				System.Console.ResetColor();
			}
		}

		private String TimeToString()
		{
			// Each format is five characters wide: "mm:ss" below 100 minutes (for example, 5000 s
			// gives 83:20), "9.9 h" below ten hours, "999 h" below 1000 hours, and "-----" after
			// that. This keeps the bar's fixed start column valid.
			const Int32 hundredMinutes = 100 * 60;
			const Int32 tenHours = 10 * 60 * 60;
			Int64 seconds = this.timer.ElapsedMilliseconds / 1000;
			if (seconds < hundredMinutes)
			{
				return ((seconds / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture));
			}
			if (seconds < tenHours)
			{
				return ((seconds / 3600.0).ToString("F1", CultureInfo.InvariantCulture) + " h");
			}
			if (seconds < 1000 * 60 * 60) // 1000 hours in total.
			{
				return ((seconds / 3600).ToString(CultureInfo.InvariantCulture).PadLeft(3) + " h");
			}
			return "-----";
		}
	}
}
