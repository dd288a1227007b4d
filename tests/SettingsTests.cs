/*
 * Tests Settings persistence, with each test starting and ending with both config files deleted
 * and Instance cleared. Values are set on Settings.Instance, saved with WriteConfig and loaded
 * with ReadConfig.
 */
using System.IO;
using Xunit;

namespace AITagChecker.Tests
{
    //
    // 終了時に保存・起動時に復元する設定ファイル(AITagChecker.xml)
    //
    public class SettingsTests : System.IDisposable
    {
        public SettingsTests()
        {
            // Clearing in the constructor too removes files left by an earlier run, so every test
            // starts from nothing.
            Dispose();
        }

        public void Dispose()
        {
            File.Delete(Settings.GetConfigFilePath());
            File.Delete(Settings.GetOldConfigFilePath());
            Settings.Instance = null;
        }

        [Fact]
        public void WriteThenReadKeepsTheValues()
        {
            Settings.Instance.MainPosX = 120;
            Settings.Instance.MainWidth = 800;
            Settings.Instance.LastDirectoryMoveTo = "/tmp/moveto";
            Settings.Instance.IsSaveParameters = true;
            Settings.Instance.IsCheckSubFolder = true;

            Assert.True(Settings.WriteConfig());
            Settings config = Settings.ReadConfig();

            Assert.Equal(120, config.MainPosX);
            Assert.Equal(800, config.MainWidth);
            Assert.Equal("/tmp/moveto", config.LastDirectoryMoveTo);
            Assert.True(config.IsSaveParameters);
            Assert.True(config.IsCheckSubFolder);
        }

        [Fact]
        public void SecondWriteKeepsTheFirstFileAsOld()
        {
            Settings.Instance.LastDirectoryCheck = "first";
            Settings.WriteConfig();
            Settings.Instance.LastDirectoryCheck = "second";
            Settings.WriteConfig();

            // After two writes, the old path must hold the first save's text, while the main file
            // holds the newer value.
            Assert.Contains("first", File.ReadAllText(Settings.GetOldConfigFilePath()));
            Assert.Equal("second", Settings.ReadConfig().LastDirectoryCheck);
        }

        [Fact]
        public void MissingOrNonSettingsFileReadsAsNull()
        {
            Assert.Null(Settings.ReadConfig());

            // A file whose text is not settings data must also read as null rather than throw.
            File.WriteAllText(Settings.GetConfigFilePath(), "CheckFolderList");
            Assert.Null(Settings.ReadConfig());
        }
    }
}
