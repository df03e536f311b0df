/*
 * Tests InstalledDetectionService against install entries that Stub adds and removes, and
 * PortableStateService's per-name records kept in its state file. Detection results are cached, so
 * the first test depends on the order of installs, removals and a forced refresh. The last test
 * clears the private static _cache by reflection to act like a fresh start.
 */
using System.IO;
using System.Reflection;
using SoftwareManager.Services;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>Installed detection from the registry's uninstall entries, and portable records.</summary>
    public class DetectionTests
    {
        [Fact]
        public void Detect_ByNameOrPrefixOrKeyword_CachedUntilForcedRefresh()
        {
            // The finally removes both entries so later tests do not see them.
            try
            {
                Stub.Install("DetectMe Pro_3.1");
                // An exact name match that ignores case.
                Assert.Equal("3.1", InstalledDetectionService.Detect("detectme pro"));
                // DetectMe is a prefix of DetectMe Pro.
                Assert.Equal("3.1", InstalledDetectionService.Detect("DetectMe"));
                // The keyword search finds text anywhere in the name.
                Assert.Equal("3.1", InstalledDetectionService.DetectByNameKeyword("Me Pro"));
                // Pro is neither the name nor its prefix, and Detect does not search inside names.
                Assert.Null(InstalledDetectionService.Detect("Pro"));

                Stub.Install("DetectMe_1.0");
                // Once DetectMe itself is installed, the exact entry beats the prefix match.
                Assert.Equal("1.0", InstalledDetectionService.Detect("DetectMe"));   // the exact name first

                Stub.Uninstall("DetectMe");
                // Still 1.0: the cached scan from before the uninstall answers.
                Assert.Equal("1.0", InstalledDetectionService.Detect("DetectMe"));
                // The forced rescan no longer sees DetectMe, so the prefix match on DetectMe Pro
                // answers.
                Assert.Equal("3.1", InstalledDetectionService.Detect("DetectMe", forceRefresh: true));
            }
            finally
            {
                Stub.Uninstall("DetectMe");
                Stub.Uninstall("DetectMe Pro");
            }
        }

        [Theory]
        [InlineData("/dl/FastZip_2.1.0_setup.exe", "FastZip")]
        [InlineData("NotePlus-v3.0-x64-installer.exe", "NotePlus")]
        [InlineData("MediaBoxSetup.exe", "MediaBox")]
        [InlineData("Tune Player 1.8 (x64).exe", "Tune Player")]
        [InlineData("12345.exe", null)]
        public void InstallerNameKeyword_IsTheNameBeforeVersionAndSetupWords(string path, string expected)
        {
            // The directory, version, setup or installer words and a trailing (x64) are cut off; a
            // name of digits only yields null.
            Assert.Equal(expected, InstalledDetectionService.ExtractInstallerNameKeyword(path));
        }

        [Fact]
        public void PortableState_OneRecordPerName_InAnyCase()
        {
            PortableStateService.RecordInstalled("PortaTest", "PortaTest_1.0.exe", "1.0");
            // Same name in other case, so the second call updates the one record to 2.0.
            PortableStateService.RecordInstalled("PORTATEST", "PortaTest_2.0.exe", "2.0");
            Assert.True(PortableStateService.IsRecorded("portatest"));
            Assert.Equal("2.0", PortableStateService.GetRecordedVersion("PortaTest"));
            PortableStateService.RemoveRecord("portaTest");
            Assert.False(PortableStateService.IsRecorded("PortaTest"));
            // A missing record gives an empty string, not null.
            Assert.Equal("", PortableStateService.GetRecordedVersion("PortaTest"));
        }

        [Fact]
        public void PortableState_FileLockedAtTheFirstLoad_IsReadAgainNotWrittenOver()
        {
            var cache = typeof(PortableStateService).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static);
            PortableStateService.RecordInstalled("PortaKeep", "PortaKeep_1.0.exe", "1.0");
            cache.SetValue(null, null);   // the program starts again
            // While held with FileShare.None the file cannot be read, and the record reads as
            // missing.
            using (new FileStream(PortableStateService.StateFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(PortableStateService.IsRecorded("PortaKeep"));
            // This write comes after the lock is released, and must keep what the file already
            // held instead of saving only the failed load.
            PortableStateService.RecordInstalled("PortaNew", "PortaNew_1.0.exe", "1.0");
            cache.SetValue(null, null);
            // A further fresh load finding both records shows PortaKeep was not overwritten.
            Assert.True(PortableStateService.IsRecorded("PortaKeep"));
            Assert.True(PortableStateService.IsRecorded("PortaNew"));
            PortableStateService.RemoveRecord("PortaKeep");
            PortableStateService.RemoveRecord("PortaNew");
        }
    }
}
