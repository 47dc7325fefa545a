/*
 * Tests for the shared logging and XML helpers. Logger formats its arguments without reading
 * braces inside them, and both Action<string> and ILogHandler subscribers get messages only while
 * registered. FileLogHandler appends each message and ignores calls after Dispose, and
 * XmlUtils.Serialize gives a single line. Logger is static, so each test removes the handlers it
 * adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.LogHandlers;
using Xunit;

namespace Tests
{
	public class CommonTests
	{
		/// <summary>
		/// Keeps every message it is handed, so a test can check what reached an ILogHandler
		/// subscriber as well as a plain delegate.
		/// </summary>
		class ListLogHandler : ILogHandler
		{
			public readonly List<string> Messages = new List<string>();

			public void LogMessage(string s)
			{
				Messages.Add(s);
			}
		}

		[Fact]
		public void LoggerKeepsBracesInStringArguments()
		{
			var messages = new List<string>();
			Action<string> handler = messages.Add;
			Logger.AddLogHandler(handler);
			try
			{
				// The argument holds braces, and the assertions expect it copied verbatim rather
				// than read as another format item.
				Logger.Info("info {0}", "{braces}");
				Logger.Warning("warning {0}", "{braces}");
				Logger.Error("error {0}", "{braces}");
				Logger.Info("escaped {{0}} and {0}", new Uri("http://x/{y}"));
			}
			finally
			{
				// Removed in finally because the handler list outlives the test; if a call threw,
				// the handler would stay attached for later tests.
				Logger.RemoveLogHandler(handler);
			}

			// Contains is used rather than equality because decorated messages carry text beyond
			// the asserted part.
			Assert.Contains(messages, m => m.Contains("[Info]: info {braces}"));
			Assert.Contains(messages, m => m.Contains("[Warning]: warning {braces}"));
			Assert.Contains(messages, m => m.Contains("[Error]: error {braces}"));
			Assert.Contains(messages, m => m.Contains("[Info]: escaped {0} and http://x/{y}"));
		}

		[Fact]
		public void LoggerHandlersReceiveMessagesUntilRemoved()
		{
			var messages = new List<string>();
			Action<string> action = messages.Add;
			var handler = new ListLogHandler();
			Logger.AddLogHandler(action);
			Logger.AddLogHandler(handler);

			// Undecorated, so the handlers receive exactly the marker text and the exact-match
			// Contains below can find it.
			Logger.Info_Undecorated("first marker");
			Logger.RemoveLogHandler(action);
			Logger.RemoveLogHandler(handler);
			Logger.Info_Undecorated("second marker");

			Assert.Contains("first marker", messages);
			Assert.Contains("first marker", handler.Messages);
			Assert.DoesNotContain("second marker", messages);
			Assert.DoesNotContain("second marker", handler.Messages);
		}

		[Fact]
		public void FileLogHandlerWritesEachMessageUntilDisposed()
		{
			string path = Path.GetTempFileName();
			var handler = new FileLogHandler(path);
			handler.LogMessage("one\n");
			handler.LogMessage("two\n");
			Assert.Equal("one\ntwo\n", File.ReadAllText(path));

			handler.Dispose();
			// After Dispose the call must not throw and must leave the file as it was.
			handler.LogMessage("three\n");
			Assert.Equal("one\ntwo\n", File.ReadAllText(path));
		}

		[Fact]
		public void XmlUtilsSerializesToOneLineWithoutDeclarationOrNamespaces()
		{
			Assert.Equal("<HeadsetReportData><UserIdentifier>a b</UserIdentifier><ProductID>8454</ProductID></HeadsetReportData>",
				XmlUtils.Serialize(new HeadsetReportData { UserIdentifier = "a b", ProductID = 8454 }));
			// Null input yields null rather than throwing.
			Assert.Null(XmlUtils.Serialize<string>(null));
		}
	}
}
