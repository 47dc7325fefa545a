using System;
using Common.LogHandlers;

namespace Common
{
	public static class Logger
	{
		public static bool Disabled { get; set; }
		private static readonly object locker;
		private static Action<string> LogFunc;

		static Logger()
		{
			locker = new object();
		}

		/// <summary>
		/// Doubles braces in the formatted message. Info, Warning and Error format twice, and the
		/// second pass turns "{{" back into "{". Without this, a brace in the message would throw
		/// FormatException.
		/// </summary>
		private static string FixForStringFormat(string inputString)
		{
			return inputString
				.Replace("{", "{{")
				.Replace("}", "}}");
		}

		/// <summary>
		/// Removal needs the same handler instance, because the delegate is bound to that object.
		/// </summary>
		public static void AddLogHandler(ILogHandler handler)
		{
			LogFunc += handler.LogMessage;
		}

		public static void RemoveLogHandler(ILogHandler handler)
		{
			LogFunc -= handler.LogMessage;
		}

		public static void AddLogHandler(Action<string> handler)
		{
			lock (locker)
			{
				LogFunc += handler;
			}
		}

		public static void RemoveLogHandler(Action<string> handler)
		{
			lock (locker)
			{
				LogFunc -= handler;
			}
		}

		public static void Info_Undecorated(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			var messageString = string.Format(format, args);

			// Handlers run while the lock is held, so messages from different threads never
			// interleave in a handler.
			lock (locker)
			{
				// Null until a handler is added, or after the last one is removed.
				if (LogFunc != null)
				{
					LogFunc(messageString);
				}
			}
		}

		public static void Info(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			// Prefixes the current-culture general date/time and level, and ends the line with a
			// newline. The result is then formatted again with no arguments, which only unescapes
			// the braces that FixForStringFormat doubled.
			var messageString = string.Format("{0} [Info]: {1}{2}", DateTime.Now.ToString("G"), FixForStringFormat(string.Format(format, args)), Environment.NewLine);
			Info_Undecorated(messageString);
		}

		public static void Error_Undecorated(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			var messageString = string.Format(format, args);
			lock (locker)
			{
				if (LogFunc != null)
				{
					LogFunc(messageString);
				}
			}
		}

		public static void Error(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			var messageString = string.Format("{0} [Error]: {1}{2}", DateTime.Now.ToString("G"), FixForStringFormat(string.Format(format, args)), Environment.NewLine);
			Error_Undecorated(messageString);
		}

		public static void Warning_Undecorated(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			var messageString = string.Format(format, args);
			lock (locker)
			{
				if (LogFunc != null)
				{
					LogFunc(messageString);
				}
			}
		}

		public static void Warning(string format, params object[] args)
		{
			if (Disabled)
			{
				return;
			}

			var messageString = string.Format("{0} [Warning]: {1}{2}", DateTime.Now.ToString("G"), FixForStringFormat(string.Format(format, args)), Environment.NewLine);
			Warning_Undecorated(messageString);
		}
	}
}
