/*
 * Covers MessLog, Export.ExportCSV, myFile and myDirectory against the real file system. The CSV
 * and file tests work under a GUID-named folder in the temp path. Dispose deletes that folder with
 * its contents; xUnit builds a new instance for each test, so each test gets its own folder.
 * MessLog writes beside its assembly instead.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class FilesTests : IDisposable
	{
		/// <summary>
		/// The folder is not created here; tests that need it create it, and Dispose checks that it
		/// exists.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "cclot" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) { Directory.Delete(dir, true); } }

		[Fact]
		public void MessLogWritesUnderTheProgramFolder()
		{
			MessLog m = new MessLog(@"log\messtest.log");
			// The log goes to a log folder under the directory of MessLog's assembly, with the
			// weekday plus one added to the name: Sunday (0) gives messtest1.log, Saturday
			// messtest7.log.
			string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MessLog).Assembly.CodeBase).LocalPath), "log",
				"messtest" + ((int)DateTime.Now.DayOfWeek + 1) + ".log");
			// Deleting the day's file first lets the header and message patterns match only this
			// test's lines.
			myFile.Delete(file);
			// With maxItems at 3, nothing is on disk after "kept", and the Start Log line, "kept"
			// and "full" appear together once "full" is added.
			m.maxItems = 3;
			m.Add("kept");
			Assert.False(File.Exists(file));
			m.Add("full");	// the third message writes the list
			string text = File.ReadAllText(file);
			Assert.Contains(".....................  Version - ", text);
			Assert.Matches(@"- Start Log\r?\n.* - kept\r?\n.* - full", text);
			// Flush takes format arguments and writes at once, without waiting for the list to
			// fill.
			m.Flush("Lot Id {0} Count {1}", 1, 12);
			Assert.Contains(" - Lot Id 1 Count 12", File.ReadAllText(file));
		}

		[Fact]
		public void ExportCSVWritesHeaderAndRows()
		{
			Directory.CreateDirectory(dir);
			DataTable dt = new DataTable();
			dt.Columns.Add("id", typeof(int));
			dt.Columns.Add("name, first", typeof(string));
			dt.Rows.Add(1, "a");
			dt.Rows.Add(2, DBNull.Value);
			// The comma and quotes put the field in quotes with the inner quotes doubled; the
			// newline is written as is, so ReadAllLines splits this row into two lines.
			dt.Rows.Add(3, "b,\"c\"\nd");
			string name = Export.ExportCSV(dt, dir);
			Assert.EndsWith(".csv", name);
			Assert.Equal(new[] { "id,\"name, first\"", "1,a", "2,", "3,\"b,\"\"c\"\"", "d\"" }, File.ReadAllLines(Path.Combine(dir, name)));
			// A folder that does not exist gives an empty name instead of an exception.
			Assert.Equal(string.Empty, Export.ExportCSV(dt, Path.Combine(dir, "none")));	// no such folder
		}

		[Fact]
		public void MyFileAndMyDirectoryKeepCopiesApart()
		{
			string sub = Path.Combine(dir, "sub");
			Assert.False(myDirectory.Exists(sub));
			Assert.NotNull(myDirectory.Create(sub));
			string a = Path.Combine(sub, "a.txt"), b = Path.Combine(sub, "b.txt");
			Assert.True(myFile.WriteAllText(a, "one", Encoding.ASCII));
			// WriteAllText does not create missing folders; it reports false.
			Assert.False(myFile.WriteAllText(Path.Combine(dir, "none", "a.txt"), "one", Encoding.ASCII));
			Assert.True(myFile.Copy(a, b));
			Assert.False(myFile.Copy(Path.Combine(sub, "none.txt"), b));

			// BackUp copies to the same name with _1 before the extension.
			string backup = myFile.BackUp(a);
			Assert.Equal("one", File.ReadAllText(backup));
			Assert.Equal(Path.Combine(sub, "a_1.txt"), Path.GetFullPath(backup));

			// With true, Move takes the next free suffix, here _2.
			string moved = myFile.Move(b, a, true);	// a and a_1 are taken
			Assert.Equal(Path.Combine(sub, "a_2.txt"), Path.GetFullPath(moved));
			Assert.False(myFile.Exists(b));
			Assert.Equal(3, myDirectory.GetFiles(sub, "a*.txt").Length);

			myFile.Move(a, backup, false, true);	// overwrite
			Assert.False(myFile.Exists(a));
			Assert.Equal(string.Empty, myFile.Move(b, a, false));	// b is gone
			// 251 + ".txt" is 255 characters; the backup name a…_1.txt would be 257, so BackUp
			// gives an empty string.
			string longest = Path.Combine(sub, new string('a', 251) + ".txt");	// a name of 255, its backup's too long
			File.WriteAllText(longest, "one");
			Assert.Equal(string.Empty, myFile.BackUp(longest));
			myDirectory.Delete(sub);	// not empty: stays
			Assert.True(myDirectory.Exists(sub));
		}
	}
}
