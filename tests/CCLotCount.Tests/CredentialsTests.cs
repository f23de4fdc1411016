/*
 * Checks that a connection string with no login still connects when the settings file beside
 * SqlConn's assembly holds one. The test first shows that the bare string fails with the file as
 * it stands. It then writes Config over the file, connects with a new SqlConn and reads the user
 * back from the connection. The finally block puts the saved text back whatever the outcome.
 */
using System.IO;
using NorleRio;
using Xunit;

namespace CCLotCount.Tests
{
	public class CredentialsTests
	{
		/// <summary>
		/// Cypher carries Db.User and CypherData the same encoded text as Db.EncodedPass, with
		/// &amp; written as &amp;amp; for XML.
		/// </summary>
		const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
      <section name=""CCLotCount.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" />
    </sectionGroup>
  </configSections>
  <applicationSettings>
    <CCLotCount.Properties.Settings>
      <setting name=""myExtraSettings"" serializeAs=""String""><value>UID=;PWD=</value></setting>
      <setting name=""Cypher"" serializeAs=""String""><value>" + Db.User + @"</value></setting>
      <setting name=""CypherData"" serializeAs=""String""><value>Nk&amp;^yzH</value></setting>
    </CCLotCount.Properties.Settings>
  </applicationSettings>
</configuration>";

		[Fact]
		public void ConfigCredentialsLogInWhereTheConnectionStringHasNone()
		{
			string cfg = typeof(SqlConn).Assembly.Location + ".config";
			// The file is read before anything is written, so a failed read stops the test with
			// the original settings untouched.
			string saved = File.ReadAllText(cfg);
			SqlConn conn = new SqlConn();
			conn.ConnectionData = Db.ConnStr(string.Empty);
			// This failure with the original file shows that the later success comes from Config
			// and not from the database accepting an empty login.
			Assert.False(conn.dbConnect());
			Assert.NotEqual(string.Empty, conn.LastError);
			try
			{
				File.WriteAllText(cfg, Config);
				conn = new SqlConn();
				conn.ConnectionData = Db.ConnStr(string.Empty);
				Assert.True(conn.dbConnect(), conn.LastError);
				// getConnKey("UID") reads the key back from the connection that succeeded, so the
				// user must have been taken from Cypher.
				Assert.Equal(Db.User, conn.getConnKey("UID"));
				conn.Close();
			}
			finally { File.WriteAllText(cfg, saved); }
		}
	}
}
