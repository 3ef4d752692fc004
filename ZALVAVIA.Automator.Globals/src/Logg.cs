/*
 * Writes log lines to a file under one lock, so lines from different threads never interleave.
 * Initialize sets the file and flags, and Info and Error both route through Log. Log does nothing
 * while file logging is off. Otherwise it keeps an in-memory copy when IsLogDebug is set, rolls
 * the file over by size, and retries a busy write before falling back to an _overflow file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
namespace ZALVAVIA.Automator.Globals
{
	public static class Logg
	{

		private static object _thisLock = new object();

		public static string LogFile { get; set; }
		public static bool IsLogFileEnabled { get; set; }
		public static bool IsLogSeparationEnabled { get; set; }
		public static bool IsLogDebug { get; set; }
		public static int LogSplitSize { get; set; }

		/// <summary>
		/// An empty logFile keeps the previous file and enabled flag; only the debug flag always
		/// changes.
		/// </summary>
		public static void Initialize(string logFile, bool isEnabled, bool isDebug)
		{

			if (!String.IsNullOrEmpty(logFile))
			{
				LogFile = logFile;
				IsLogFileEnabled = isEnabled;
			}

			IsLogDebug = isDebug;

		}

		public static void Info(string text)
		{
			Log(text, false);
		}

		public static void Error(string text)
		{
			Log(text, true);
		}

		/// <summary>
		/// Only one level of inner exception is examined, and its message is logged only when it
		/// differs from the outer one. The returned text joins both as "outer/inner".
		/// </summary>
		public static string Exc(Exception exc)
		{
			string s = exc.Message;
			Log(exc.Message, true);
			if (exc.InnerException != null && !string.IsNullOrEmpty(exc.InnerException.Message) && !exc.Message.Equals(exc.InnerException.Message))
			{
				Log(exc.InnerException.Message, true);
				s += "/" + exc.InnerException.Message;
			}
			return s;
		}

		private static List<string> LogDebug = new List<string>();

		public static void ClearLogDebug()
		{
			lock (_thisLock) { LogDebug.Clear(); }
		}

		/// <summary>
		/// Returns a copy from startIndex on, and a startIndex above Count throws. Once 10000 lines
		/// are held, each new line drops the first, so a saved index then points at later lines.
		/// </summary>
		public static List<string> GetLogDebug(int startIndex = 0)
		{
			lock (_thisLock) { return LogDebug.GetRange(startIndex,LogDebug.Count - startIndex); }
		}

		private static void Log(string text, bool isError)
		{
			lock (_thisLock)
			{
				if (!IsLogFileEnabled) return;

				var linePrefix = DateTime.Now.ToLocalTime() + ";" + (isError ? "!;" : " ;");

				var LogTarget = LogFile;
				var splitSize = LogSplitSize;

				if (IsLogDebug)
				{
					LogDebug.Add(linePrefix + ";" + text);
					if (LogDebug.Count > 10000) LogDebug.RemoveAt(0);
				}


				try
				{
					if (LogTarget != null && LogTarget.Length > 0)
					{
						if (!Directory.Exists(Path.GetDirectoryName(LogTarget))) return;
						try
						{
							// A file larger than LogSplitSize bytes is renamed with a timestamp
							// suffix, so this line starts a new file. A failed rename is ignored
							// and the write goes on.
							if (File.Exists(LogTarget) && new FileInfo(LogTarget).Length > splitSize)
							{
								File.Move(LogTarget, LogTarget + "_" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString("00") + "-" + DateTime.Now.Day.ToString("00") + "--" + DateTime.Now.Hour.ToString("00") + "-" + DateTime.Now.Minute.ToString("00") + "-" + DateTime.Now.Second.ToString("00"));
							}
						}
						catch { }




						var s = linePrefix + AppDomain.CurrentDomain.FriendlyName + ":" + Process.GetCurrentProcess().Id + ";" + text + ";";

						if (isError)
						{
							var myStackTrace = new StackTrace(false);

							if (!(myStackTrace.FrameCount > 0)) return;
							// Starting at frame 1 skips Log itself. Each caller is written as
							// <-module:method, plus :lineN when line info exists.
							for (int i = 1; i < myStackTrace.FrameCount; i++)
							{
								StackFrame sf = (new StackTrace(true)).GetFrame(i);
								s += "<-" + sf.GetMethod().Module.Name + ":" + sf.GetMethod().Name + (sf.GetFileLineNumber() == 0 ? "" : ":line" + sf.GetFileLineNumber().ToString());
							}
						}

						s += ";[Thread " + Thread.CurrentThread.ManagedThreadId + "];";


						bool bwrote = false;
						int countrun = 0;
						// Allows up to 100 attempts. After a failed append, a temp file is created
						// beside the log to test the folder; if that fails too, file logging is
						// switched off and the line is dropped.
						while (!bwrote && countrun++ < 100)
						{
							try
							{

								using (StreamWriter sw = File.AppendText(LogTarget))
								{
									sw.WriteLine(s);
									sw.Flush();
									sw.Close();
									bwrote = true;
								}
							}
							catch
							{
								var tmpFile = LogTarget + Guid.NewGuid().ToString().Replace("-", "");
								try
								{
									FileStream f = File.Create(tmpFile);
									f.Close();
								}
								catch
								{
									IsLogFileEnabled = false;
									return;
								}

								Thread.Sleep(100);
								try
								{
									File.Delete(tmpFile);
								}
								catch
								{
								}

								// From the 91st failure on, later calls skip file logging, but
								// this call keeps trying up to 100 times.
								if (countrun > 90)
								{
									IsLogFileEnabled = false;
								}

							}
						}

						// After 100 failures the line goes to a sibling file with an _overflow
						// suffix, if that can be opened.
						if (!bwrote)
						{
							try
							{

								using (StreamWriter sw = File.AppendText(LogTarget + "_overflow"))
								{
									sw.WriteLine(s);
									sw.Flush();
									sw.Close();
									bwrote = true;
								}
							}
							catch
							{
							}
						}



					}
				}
				catch { }
			}
		}
	}
}
