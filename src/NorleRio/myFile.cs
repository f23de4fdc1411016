/*
 * Wraps common file, directory and CSV-export operations so that failures become return values
 * (false, null, an empty string or an empty array) instead of exceptions. Moves and backups can
 * choose a free name by appending _1, _2 and so on. MakeWriteableDir creates or updates a folder
 * with allow rules for named groups. ExportCSV writes a DataTable as comma-separated text under a
 * file name taken from a temp file.
 */
using System;
using System.Text;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Data;

namespace NorleRio
{
	public static class myFile
	{
		public static bool	WriteAllText(string file, string data, Encoding enc)
		{
			bool retv = true;
			try { System.IO.File.WriteAllText(file, data, enc); }
			catch { retv = false; }
			return retv;
		}

		public static bool	Exists(string Filename) { return Exists(Filename, false); }
		/// <summary>
		/// Any exception yields false, the same as a missing file.
		/// </summary>
		public static bool	Exists(string Filename, bool showMsg)
		{
			bool retv = false;
			try
			{
				retv = File.Exists(Filename);
			}
			catch { }
			return retv;
		}

		public static void	Delete(string Filename) { Delete(Filename, false); }
		public static void	Delete(string Filename, bool showMsg)
		{
			try
			{
				File.Delete(Filename);
			}
			catch { }
		}

		public static void Move(string fFilename, string tFilename)
		{ Move(fFilename, tFilename, false, false); }

		public static string Move(string fFilename, string tFilename, bool mkUnique)
		{ return Move(fFilename, tFilename, mkUnique, false); }

		public static string Move(string fFilename, string tFilename, bool mkUnique, bool overwrite)
		{
			// Appends _1, _2 and so on to the original base name until no file by that name
			// exists; for example, a.txt becomes a_1.txt and then a_2.txt, and suffixes never
			// stack.
			if (mkUnique)
			{
				int cnt = 1;
				string v = Path.GetFileNameWithoutExtension(tFilename);
				while (Exists(tFilename))
				{ tFilename = Path.GetDirectoryName(tFilename) + "\\" + v + "_" + (cnt++).ToString() + Path.GetExtension(tFilename); }
			}
			try
			{
				if (overwrite) { if (File.Exists(tFilename)) { File.Delete(tFilename); } }
				File.Move(fFilename, tFilename);
			}
			catch { tFilename = string.Empty; }
			// This is the final target name, or an empty string if the move failed.
			return tFilename;
		}

		public static bool Copy(string src, string dest)
		{
			bool retv = true;
			try
			{
				File.Copy(src, dest, true);
			}
			catch { retv= false; }
			return retv;
		}

		/// <summary>
		/// Copies an existing file to the first free name of the form name_N.ext beside it and
		/// returns that name. A missing file is not copied and its own name comes back unchanged;
		/// any failure returns an empty string.
		/// </summary>
		public static string BackUp(string fFilename)
		{
			string tFilename = fFilename;
			try
			{
				if (Exists(tFilename))
				{
					int cnt = 1;
					string v = Path.GetFileNameWithoutExtension(tFilename);
					while (Exists(tFilename))
					{ tFilename = Path.GetDirectoryName(tFilename) + "\\" + v + "_" + (cnt++).ToString() + Path.GetExtension(tFilename); }
					File.Copy(fFilename, tFilename);
				}
			}
			catch { tFilename = string.Empty; }
			return tFilename;
		}

		/// <summary>
		/// The caller must dispose the returned stream; null means creation failed.
		/// </summary>
		public static FileStream Create(string Filename)
		{
			FileStream fs=null;
			try { fs = File.Create(Filename); }
			catch {}
			return fs;
		}
	}
	public static class myDirectory
	{
		public static bool Exists(string DirectoryName)
		{
			bool retv = false;
			try
			{
				retv = Directory.Exists(DirectoryName);
			}
			catch { }
			return retv;
		}
		public static void Delete(string DirectoryName)
		{
			try
			{
				Directory.Delete(DirectoryName);
			}
			catch { }
		}
		public static string[] GetFiles(string path)
		{
			string[] files = new string[0];
			try { files = Directory.GetFiles(path); }
			catch { }
			return files;
		}
		public static string[] GetFiles(string path, string searchPattern)
		{
			string[] files = new string[0];
			try { files = Directory.GetFiles(path, searchPattern); }
			catch { }
			return files;
		}
		public static DirectoryInfo Create(string DirectoryName)
		{
			DirectoryInfo di = null;
			try { di = Directory.CreateDirectory(DirectoryName); }
			catch {}
			return di;
		}
		public static DirectoryInfo Create(string DirectoryName, DirectorySecurity di)
		{
			DirectoryInfo dio = null;
			try { dio = Directory.CreateDirectory(DirectoryName, di); }
			catch {}
			return dio;
		}
		public static DirectoryInfo CreateDirectory(string DirectoryName, DirectorySecurity di) { return Create(DirectoryName, di); }
		public static DirectoryInfo CreateDirectory(string DirectoryName) { return Create(DirectoryName); }

		/// <summary>
		/// Adds an inheritable Modify rule for the IIS_WPG account; if the rule cannot be added,
		/// the descriptor is returned unchanged.
		/// </summary>
		private static DirectorySecurity addASPNet(DirectorySecurity ds)
		{
			FileSystemRights rights = FileSystemRights.Modify;
			try
			{
				ds.AddAccessRule(
				new FileSystemAccessRule(
					"IIS_WPG",
					rights,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None,
					AccessControlType.Allow));
			}
			catch { }
			return ds;
		}
		public static void addASPNet(string DirectoryName)
		{
			// Reading the current ACL is outside any try, so a missing folder or denied access
			// throws to the caller; only the write-back is guarded.
			DirectorySecurity dirSecurity = Directory.GetAccessControl(DirectoryName);
			dirSecurity = addASPNet(dirSecurity);
			try { Directory.SetAccessControl(DirectoryName, dirSecurity); }
			catch { }
		}

		/// <summary>
		/// New folders get inheritable full control for Administrators plus the Modify rule;
		/// existing folders only get the Modify rule added. Returns null on failure.
		/// </summary>
		public static DirectoryInfo MakeWriteableDir(string DirectoryName)
		{
			DirectoryInfo di = null;
			try
			{
				if (!Exists(DirectoryName))
				{
					DirectorySecurity dirSecurity = new DirectorySecurity();
					try
					{
						// local Admin's get full control
						dirSecurity.AddAccessRule(
							new FileSystemAccessRule("Administrators",
							FileSystemRights.FullControl,
							InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
							PropagationFlags.None,
							AccessControlType.Allow));
					}
					catch { }
					di = CreateDirectory(DirectoryName, addASPNet(dirSecurity));
				}
				else { addASPNet(DirectoryName); di = new DirectoryInfo(DirectoryName); }
			}
			catch { }
			return di;
		}
	}

	public static class Export
	{
		public static string ExportCSV(DataTable data, string aPath)
		{
			// Only the temp file's base name is used, with a .csv extension under aPath; the
			// zero-byte temp file created by GetTempFileName stays on disk.
			string fName = Path.GetTempFileName();
			if (!aPath.EndsWith("\\")) {aPath += "\\";}
			string retv = Path.GetFileNameWithoutExtension(fName) + ".csv";
			try
			{
				// The old file is deleted first because OpenOrCreate alone would leave the
				// trailing bytes of a longer old file.
				if (myFile.Exists(aPath + "\\" + retv)) { myFile.Delete(aPath + "\\" + retv); }
				using (FileStream ostream = new FileStream(aPath + "\\" + retv, FileMode.OpenOrCreate ))
				{
					using (StreamWriter fstream = new StreamWriter(ostream))
					{
						string l = string.Empty;
						// Writes a header row of column names, then one line per row, with every
						// field passed through CsvField.
						for (int i = 0; i < data.Columns.Count; i++)
						{
							if (i > 0) { l += ","; }
							l += CsvField(data.Columns[i].ColumnName);
						}
						fstream.WriteLine(l);
						foreach (DataRow row in data.Rows)
						{
							l = string.Empty;
							for (int i = 0; i < data.Columns.Count; i++)
							{
								if (i>0) { l += ","; }
								l += CsvField(row[i]);
							}
							fstream.WriteLine(l);
						}
					}
				}
			} catch { retv = string.Empty; }
			// Only the file name is returned, not the full path; an empty string means the export
			// failed.
			return retv;
		}

		// a value holding a comma, quote or line break is quoted, its quotes doubled
		private static string CsvField(object o)
		{
			// Null and DBNull both become an empty field here; a value such as a"b is written as
			// "a""b".
			string v = Convert.ToString(o);
			if (v.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0) { v = "\"" + v.Replace("\"", "\"\"") + "\""; }
			return v;
		}
	}
}
