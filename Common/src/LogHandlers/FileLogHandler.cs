/*
 * Writes each log message to a file, replacing any existing content. It flushes after every write,
 * and once disposed it ignores further messages.
 */
using System;
using System.IO;

namespace Common.LogHandlers
{
	public class FileLogHandler : IDisposable, ILogHandler
	{
		private TextWriter textWriter;

		public FileLogHandler(string file)
		{
			textWriter = new StreamWriter(file, false);
		}

		public void LogMessage(string s)
		{
			if (textWriter == null)
			{
				return;
			}

			textWriter.Write(s);
			textWriter.Flush();
		}

		public void Dispose()
		{
			if (textWriter == null)
			{
				return;
			}

			textWriter.Dispose();
			textWriter = null;
		}
	}
}
