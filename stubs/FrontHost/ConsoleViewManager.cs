/*
 * Stand-in for the front's dialogs and log: the dialogs are prompts on the console, the log goes to
 * the console's error stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace FrontHost
{
	public sealed class ConsoleViewManager : IViewManager
	{
		private const string CardPrefix = "card:";
		private readonly TextReader input;
		private readonly TextWriter output;

		public ConsoleViewManager(TextReader input, TextWriter output)
		{
			this.input = input;
			this.output = output;
		}

		public InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
		{
			output.WriteLine("[{0}] {1} - {2} (or {3}<track 2> for a card; empty line cancels):", title, hint, settings.TabTitleNumericString, CardPrefix);
			var line = input.ReadLine();
			// A blank or whitespace-only reply counts as a cancel and gives null, so this stub
			// never returns an empty string result.
			if (string.IsNullOrWhiteSpace(line))
				return null;
			return line.StartsWith(CardPrefix, StringComparison.Ordinal)
				? (InputDialogResult) new CardInputDialogResult { Track2 = line.Substring(CardPrefix.Length) }
				: new StringInputDialogResult { Result = line.Trim() };
		}

		public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter)
		{
			output.WriteLine("[{0}] (number; empty line cancels)", title);
			for (var index = 0; index < items.Count; index++)
				output.WriteLine("  {0}. {1}", index + 1, textGetter(items[index]));
			int choice;
			// A reply that is not a number from 1 to the item count also gives default(T), the
			// documented cancel result.
			return int.TryParse(input.ReadLine(), out choice) && choice >= 1 && choice <= items.Count ? items[choice - 1] : default(T);
		}

		public bool ShowYesNoPopup(string title, string message)
		{
			output.WriteLine("[{0}] {1} (y/n)", title, message);
			return string.Equals(input.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase);
		}

		public void ShowOkPopup(string title, string message)
		{
			output.WriteLine("[{0}] {1}", title, message);
		}

		public void ShowErrorPopup(string message)
		{
			output.WriteLine("[Error] {0}", message);
		}
	}

	public sealed class ConsoleLog : ILog
	{
		private readonly TextWriter writer;

		public ConsoleLog(TextWriter writer)
		{
			this.writer = TextWriter.Synchronized(writer);
		}

		public void Info(string message) => writer.WriteLine("INFO  " + message);
		public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
		public void Warn(string message) => writer.WriteLine("WARN  " + message);
		public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
		public void Error(string message) => writer.WriteLine("ERROR " + message);
		public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
	}
}
