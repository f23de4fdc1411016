/*
 * Buffers timestamped messages in the list itself and appends them to a log file when Flush is
 * called or the buffer reaches maxItems. startMessL, called by every constructor, resolves the
 * file name against the application folder, picks a fixed file or a per-day file, and creates the
 * folder. With one file per day, each flush checks whether the day number changed and switches the
 * target file, deleting it first if OverWrite is set. A version line is written ahead of the first
 * lines of a fresh log unless start messages are suppressed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorleRio
{
	public class MessLog : List<string>
	{
		private const string DATEFORMAT = "HH:mm:ss.fff dd/MM/yy";

		string fLogFileName;
		string fLogPath;
		string OpenFile;
		bool OverWrite;
		bool OnePerDay;
		bool FullMonth;
		bool noStartMsg;
		void startMessL()
		{
			if (fLogFileName.Length == 0) { fLogFileName = "Messages.log"; }
			// A name counts as absolute only if it starts with a backslash or has a colon as its
			// second character, as in C:\x.log; anything else gets the application folder
			// prefixed.
			if (!fLogFileName.StartsWith("\\") && !(fLogFileName.Substring(1, 1) == ":"))
				fLogFileName = ApplicationPath() + fLogFileName;
			fLogFileName = Path.GetFullPath(fLogFileName);
			fLogPath = Path.GetDirectoryName(fLogFileName);
			// With OnePerDay the name carries a day number and overwriting is handled later in
			// checkDateChange; otherwise the fixed file is deleted here when OverWrite is set.
			if (OnePerDay) { OpenFile = GetDtFileName(); }
			else { OpenFile = fLogFileName; if (OverWrite) { if (myFile.Exists(OpenFile)) { myFile.Delete(OpenFile); } } }
			try { if (!myDirectory.Exists(Path.GetDirectoryName(OpenFile))) { myDirectory.Create(Path.GetDirectoryName(OpenFile)); } } catch { }
			if (!noStartMsg) { this.Add("Start Log"); }
			AddVersion = !noStartMsg;
		}
		public MessLog(string FileName)
		{
			fLogFileName = FileName;
			OverWrite = true;
			OnePerDay = true;
			FullMonth = false;
			noStartMsg = false;
			startMessL();
		}
		public MessLog(string FileName, bool noLeadMsg)
		{
			fLogFileName = FileName;
			OverWrite = true;
			OnePerDay = true;
			FullMonth = false;
			noStartMsg = noLeadMsg;
			startMessL();
		}

		public MessLog(string FileName, bool OverWr, bool OnePD, bool KeepMonth)
		{
			fLogFileName = FileName;
			FullMonth = KeepMonth;
			OverWrite = OverWr;
			OnePerDay = OnePD;
			noStartMsg = false;
			startMessL();
		}
		public MessLog(string FileName, bool OverWr, bool OnePD, bool KeepMonth, bool noLeadMsg)
		{
			fLogFileName = FileName;
			FullMonth = KeepMonth;
			OverWrite = OverWr;
			OnePerDay = OnePD;
			noStartMsg = noLeadMsg;
			startMessL();
		}

		/// <summary>
		/// The finalizer writes whatever is still buffered, adding a closing line unless start
		/// messages were suppressed.
		/// </summary>
		~MessLog() { if (!noStartMsg) { this.Flush("End Log"); } else { this.Flush(""); } }
		int LDayOfWeek = -1;

		#region Add members
		public int maxItems = 250;
		bool AddVersion = true;

		/// <summary>
		/// Add Message To Last Message In The List
		/// </summary>
		/// <param name="mess">Message</param>
		/// <returns>Number of Messages In The List</returns>
		public int AddToLast(string mess)
		{
			// Appends text to the last buffered entry without a new timestamp; on an empty buffer
			// the text goes through Add, which does timestamp it.
			if (this.Count > 0)
			{
				try { this[this.Count - 1] = this[this.Count - 1] + mess; }
				catch { }
			}
			else { this.Add(mess); }
			return this.Count;
		}
		/// <summary>
		/// Hides List.Add to prefix each entry with the time. Reaching maxItems flushes, so the
		/// buffer stays bounded; a maxItems of 0 or less turns the automatic flush off.
		/// </summary>
		public void	Add(string mess)
		{
			try { base.Add(DateTime.Now.ToString(DATEFORMAT) + " - " + mess); }  catch { }
			if (maxItems>0 && this.Count >= maxItems) { iFlush(string.Empty); }
		}
		#endregion

		#region Flush members
		/// <summary>
		/// Write Message To Log File
		/// </summary>
		/// <param name="msg">Message String to Add to Flush</param>
		public void Flush(string msg, params object[] args) { iFlush(string.Format(msg, args)); }
		public void Flush(string msg) { iFlush(msg); }

		public void Flush() { iFlush(string.Empty); }
		private void	iFlush(string msg)
		{
			try
			{
				if (msg != string.Empty)
				{
					try { base.Add(DateTime.Now.ToString(DATEFORMAT) + " - " + msg); }
					catch { }
				}
				if ( this.Count > 0 )
				{
					// The buffer is copied and cleared before writing, so lines from a failed
					// write are dropped silently.
					string[] sa = this.ToArray();
					this.Clear();
					// Runs before opening, so the lines go to the current day's file.
					checkDateChange();
					try
					{
						using (FileStream fs = new FileStream(OpenFile, FileMode.OpenOrCreate))
						{
							using (StreamWriter fstream = new StreamWriter(fs))
							{
								// Seeking to the end keeps earlier content, since OpenOrCreate
								// starts at position 0.
								fs.Seek(0, SeekOrigin.End);
								if (AddVersion) { try { fstream.WriteLine(".....................  Version - " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()); } catch { } AddVersion = false; }
								for (int i=0; i<sa.Length; i++) { fstream.WriteLine(sa[i]); }
							}
						}
					}  catch { }
				}
			} catch { }
		}
		#endregion

		/// <summary>
		/// Builds log path + base name + day number + extension. With FullMonth the number is the
		/// day of the month (1–31); otherwise it is the weekday with Sunday as 1, so Messages.log
		/// on a Tuesday gives Messages3.log. It also stores that number in LDayOfWeek for
		/// checkDateChange.
		/// </summary>
		public string GetDtFileName()
		{
			string fext = Path.GetExtension(fLogFileName);
			if (FullMonth) { LDayOfWeek = DateTime.Now.Day; }
			else { LDayOfWeek = (int)DateTime.Now.DayOfWeek + 1; }
			return fLogPath + @"\" + Path.GetFileNameWithoutExtension(fLogFileName) + LDayOfWeek.ToString() + fext;
		}
		private void checkDateChange()
		{
			if ( OnePerDay )
			{
				int dw;
				if ( FullMonth ) { dw = DateTime.Now.Day; }
				else { dw=(int)DateTime.Now.DayOfWeek + 1; }
				// With OverWrite, the file left from the previous week or month is deleted, so
				// each day file holds only its latest day.
				if (LDayOfWeek != dw)
				{
					OpenFile = GetDtFileName();
					if ( OverWrite )
					{
						if ( myFile.Exists(OpenFile) ) { myFile.Delete(OpenFile); }
						AddVersion = !noStartMsg;
					}
				}
			}
		}
		public static string ApplicationPath()
		{
			string dirname = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
			int fx = dirname.LastIndexOf("/");
			if (fx >= 0) { dirname = dirname.Replace('/', '\\'); }
			if (dirname.ToLower().StartsWith("file:"))
			{
				dirname = dirname.Substring(5);
				fx = dirname.IndexOf(":");
				if (fx >= 0) dirname = dirname.Substring(fx - 1);
			}
			fx = dirname.LastIndexOf(@"\");
			if (fx == -1) dirname = "";
			else dirname = dirname.Remove(fx + 1, dirname.Length - fx - 1);
			if (dirname.ToLower().EndsWith(@"\debug\")) dirname = dirname.Substring(0, dirname.Length - 6);
			if (dirname.ToLower().EndsWith(@"\release\")) dirname = dirname.Substring(0, dirname.Length - 8);
			if (dirname.ToLower().EndsWith(@"\bin\")) dirname = dirname.Substring(0, dirname.Length - 4);
			return dirname;
		}
	}
}
