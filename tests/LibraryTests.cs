/*
 * Checks library helpers directly: the settings encoding chain, version comparison, AppInfo save
 * and load, Logger channels and its file, and path conversion. The Logger channels are static
 * state shared between tests. Each Logger test therefore calls ResetChannels so switches from
 * another test do not change its result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuaviBex;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        // Settings.Encode / AutoDecodeText path: Base64 -> Encrypt -> JWT and back; non-ASCII text must survive.
        [Fact]
        public void SettingsEncodingRoundTrips()
        {
            // The text mixes non-ASCII letters with the separators that settings text uses.
            var text = "WORKFOLDER>/srv/Café ñ;KEY>abc";
            // Encoding applies Base64, then Encrypt, then JWT; decoding undoes them in reverse
            // order.
            var encoded = Encryption.JwtEncode(Encryption.Encrypt(Encryption.EncodeBase64(text)));
            var decoded = Encryption.DecodeBase64(Encryption.Decrypt(Encryption.JwtDecode(encoded)), false);
            Assert.Equal(text, decoded);
        }

        [Fact]
        public void CompareVersionsOrdersByNumberNotText()
        {
            // As numbers 10 beats 9, although "10" sorts before "9" as text.
            Assert.Equal(1, Versioning.CompareVersions("2.0.10", "2.0.9"));
            Assert.Equal(-1, Versioning.CompareVersions("2.0", "2.0.0.1"));
            Assert.Equal(0, Versioning.CompareVersions("2.0", "2.0.0"));
            // Any version ranks above null.
            Assert.Equal(1, Versioning.CompareVersions("1.0", null));
        }

        [Fact]
        public void AppInfoSavesAndLoadsAPackageFolderWithChecksums()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pkg" + Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(dir, "a.txt"), "first file");
            var info = new AppInfo("Render Boss", "2.1.0.5", dir) { files = new[] { new AppFile("a.txt", dir) }, MainExe = "AE Render Boss.exe" };
            info.Save(dir);

            var loaded = new AppInfo(dir);
            Assert.Equal("2.1.0.5", loaded.Version);
            Assert.Equal("AE Render Boss.exe", loaded.MainExe);
            Assert.Equal("a.txt", loaded.files.Single().Name);
            // The saved hash is the file's SHA-256 checksum.
            Assert.Equal(IO.GetFileChecksum(Path.Combine(dir, "a.txt"), IO.HASH_SHA256), loaded.files.Single().Hash);
        }

        [Fact]
        public void LoggerWritesToItsFileAndHonoursChannels()
        {
            // After a reset renderFinish is on and debug_ETA is off, as the asserts below expect.
            Logger.ResetChannels();
            var marker = Guid.NewGuid().ToString();
            Logger.Add("on " + marker, Logger.print_renderFinish);
            Logger.Add("off " + marker, Logger.print_debug_ETA);
            // The third argument writes the line even though its channel is off.
            Logger.Add("forced " + marker, Logger.print_debug_ETA, true);
            new Logger("Some Owner").add("instance " + marker);

            string text = "";
            // Writes reach the file later, so the test polls up to 50 times 100 ms (5 s) until the
            // last line appears.
            for (int i = 0; i < 50 && !text.Contains("instance " + marker); i++)
            {
                Thread.Sleep(100);
                text = File.ReadAllText(Logger.GetLogFile());
            }
            Assert.Contains("on " + marker, text);
            Assert.Contains("forced " + marker, text);
            Assert.Contains("instance " + marker, text);
            Assert.DoesNotContain("off " + marker, text);
        }

        [Fact]
        public void LoggerChannelSwitchesKeepDebugApart()
        {
            // The first flag switches the ordinary channels and the second the debug ones.
            Logger.SetAll(true, false);
            Assert.True(Logger.IsChannelOn(Logger.print_renderFinish));
            Assert.False(Logger.IsChannelOn(Logger.print_debug_threads));
            Logger.SetAll(false, false);
            Assert.False(Logger.IsChannelOn(Logger.print_renderFinish));
            Logger.SetAll(true, true);
            Assert.True(Logger.IsChannelOn(Logger.print_debug_threads));
            // Saved channels survive ResetChannels: debug is off after the reset and on again
            // after LoadChannels.
            Logger.SaveChannels();
            Logger.ResetChannels();
            Assert.False(Logger.IsChannelOn(Logger.print_debug_threads));
            Logger.LoadChannels();
            Assert.True(Logger.IsChannelOn(Logger.print_debug_threads));
            Logger.ResetChannels();
        }
    
        [Fact]
        public void UriToLocalPathDecodesAndUsesThisMachinesSeparators()
        {
            Assert.Equal("/Volumes/Work/My Shots/a.aep", IO.UriToLocalPath("/Volumes/Work/My%20Shots/a.aep"));
            // "~" becomes the user profile, and the expected path uses "/", the separator on this
            // machine.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Desktop/out.mov", IO.UriToLocalPath("~/Desktop/out.mov"));
        }

        [Fact]
        public void FindCommonPathMacAndWindowsSplitsTheSharedEndFromEachRoot()
        {
            // The shared tail is matched ignoring case ("Projects" and "projects") and keeps the
            // Windows form; each root is what comes before it.
            var paths = IO.FindCommonPathMacAndWindows(@"Z:\Projects\Show\shot1.aep", "/Volumes/Server/projects/Show/shot1.aep");
            Assert.Equal(@"Z:\", paths.WinRoot);
            Assert.Equal("/Volumes/Server/", paths.MacRoot);
            Assert.Equal(@"Projects\Show\shot1.aep", paths.CommonEnd);

            // The file names differ, so nothing is shared and CommonEnd is null.
            Assert.Null(IO.FindCommonPathMacAndWindows(@"C:\a\x.aep", "/Volumes/b/y.aep").CommonEnd);
        }
    }
}
