/*
 * Checks that AutoConfig survives a save and reload, and that a missing file reads as empty
 * values.
 */
using System;
using System.IO;
using Xunit;

namespace AutoUpdate.Tests
{
    public class AutoConfigTests
    {
        [Fact]
        public void SavedValuesLoadBack()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                var config = AutoConfig.Load(path);
                config.Set("GameExe", "game.exe");
                // The '=' inside the value tests that Load splits only at the first '='.
                config.Set("AutoKeoxeExe", @"C:\Games\Auto\a=b.exe");
                config.Save(path);

                var loaded = AutoConfig.Load(path);
                // Lower- and upper-case lookups check that key matching ignores case.
                Assert.Equal("game.exe", loaded.Get("gameexe"));
                Assert.Equal(@"C:\Games\Auto\a=b.exe", loaded.Get("AUTOKEOXEEXE"));
            }
            finally
            {
                // Deleting a file that does not exist does not throw, so cleanup is harmless if
                // Save failed.
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingFileGivesEmptyValues()
        {
            var config = AutoConfig.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"));
            Assert.Equal("", config.Get("GameExe"));
        }
    }
}
