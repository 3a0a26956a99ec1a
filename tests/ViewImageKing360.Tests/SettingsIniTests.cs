/*
 * Tests the ini helper. One test round-trips a flag through the program's configuration file and
 * restores it afterwards. The other writes into a temporary file and checks the exact lines left
 * behind. Together they pin that reads and writes go straight to the file: a new instance sees
 * earlier writes, and a deleted file reads as empty.
 */
using System.IO;
using ViewImageKing360;
using Xunit;

namespace ViewImageKing360.Tests
{
    public class SettingsIniTests
    {
        [Fact]
        public void OcpcFlagSurvivesARestartAndAMissingKeyReadsEmpty()
        {
            string before = AssemblyInfoHelpBase.ConfigurationIni.Read_ini("OCPost", "Node");
            // The old value is saved first and put back in finally, so the shared configuration
            // file is unchanged even when an assertion fails.
            try
            {
                // As MainWindow_Loaded marks the report sent.
                AssemblyInfoHelpBase.ConfigurationIni.Write_ini("OCPost", "1", "Node");
                var reopened = new Ini_ConfigHelperBase(AssemblyInfoHelpBase.ConfigurationIniPath);
                Assert.Equal("1", reopened.Read_ini("OCPost", "Node"));
                // The by key must already hold 5 in the configuration file. A key with no entry
                // reads as an empty string, not null.
                Assert.Equal("5", reopened.Read_ini("by", "Node"));
                Assert.Equal(string.Empty, reopened.Read_ini("NoSuchKey", "Node"));
            }
            finally
            {
                AssemblyInfoHelpBase.ConfigurationIni.Write_ini("OCPost", before, "Node");
            }
        }

        [Fact]
        public void WriteKeepsOtherSectionsAndLinesAndCreatesWhatIsMissing()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "; note", "[Other]", "OC=other", "", "[Node]", "by=5", "", "[Last]", "x=1" });
            var ini = new Ini_ConfigHelperBase(path);

            ini.Write_ini("OC", "id", "Node");
            // Section names match regardless of case, so writing to "node" updates by under [Node]
            // instead of adding a new section.
            ini.Write_ini("by", "6", "node");
            ini.Write_ini("k", "v", "New");

            // A new key is appended at the end of its section, before the blank line, and a
            // missing section is appended at the end of the file. Comments and the other sections
            // stay untouched.
            Assert.Equal(new[] { "; note", "[Other]", "OC=other", "", "[Node]", "by=6", "OC=id", "", "[Last]", "x=1", "[New]", "k=v" }, File.ReadAllLines(path));
            Assert.Equal("other", ini.Read_ini("OC", "Other"));
            // x lies under [Last], so it is not found under [Node].
            Assert.Equal(string.Empty, ini.Read_ini("x", "Node"));

            File.Delete(path);
            // Once the file is gone, reads return empty and the next write recreates the file.
            Assert.Equal(string.Empty, ini.Read_ini("OC", "Node"));
            ini.Write_ini("OC", "id", "Node");
            Assert.Equal("id", ini.Read_ini("OC", "Node"));
            File.Delete(path);
        }
    }
}
