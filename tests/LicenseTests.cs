using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuaviBex;
using RenderBoss;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The licence check as the program runs it, against the web stand-in (its licence server always refuses).
    /// </summary>
    public class LicenseTests : IDisposable
    {
        const int Port = 7430;
        const string Refusal = "This licence server refuses every licence.";
        readonly WebStandIn.WebServer web;
        readonly string webFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lic" + Guid.NewGuid())).FullName;
        readonly string previousWebServer = Environment.GetEnvironmentVariable("RENDERBOSS_WEB_SERVER");
        static string LocalLic => IO.GetFilepathInAppFolder("local.lic");

        public LicenseTests()
        {
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", "http://127.0.0.1:" + Port);
            web = new WebStandIn.WebServer(Port, webFolder, webFolder);
            web.Start();
            File.Delete(LocalLic);
        }

        public void Dispose()
        {
            foreach (var window in Application.OpenForms.OfType<LicenseWindow>().ToList()) window.Close();
            web.Stop();
            File.Delete(LocalLic);
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", previousWebServer);
        }

        // As rb_gui's Main: Application.Run(UI) creates the window's handle while the start thread waits, so the
        // licence window it opens is created on the window's thread.
        static Boss Start(Action<Settings> configure = null)
        {
            var b = new Boss(configure);
            Assert.NotEqual(IntPtr.Zero, RenderBoss.RenderBoss.UI.Handle);
            return b;
        }

        // The boss's licence manager (private), to call the master loop's timed check directly.
        static LicenseManager Licence(Boss b) =>
            (LicenseManager)typeof(RenderBoss.RenderBoss).GetProperty("license", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(b.boss);

        static LicenseWindow OpenWindow() => Application.OpenForms.OfType<LicenseWindow>().FirstOrDefault();
        static string StatusText(LicenseWindow w) => w.Controls.OfType<Label>().Last().Text;

        // First start: no licence, status unlicensed, the licence window opens, auto-start is refused with its message.
        [Fact]
        public void FirstStartWithoutLicenceIsUnlicensedAndRefusesAutoStart()
        {
            using (var b = Start())
            {
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine != null));
                Assert.Equal(RenderMachine.STATUS_UNLICENSED, b.boss.thisMachine.Status);
                Assert.True(Boss.WaitFor(() => OpenWindow() != null, 15));
                var r = b.boss.toggleAutoStart(true);
                Assert.False(r.result);
                Assert.Equal("No valid license found", r.reason);
                Assert.False(b.boss.settings.watchWorkFolder);
                Assert.Equal(RenderMachine.STATUS_UNLICENSED, b.boss.thisMachine.Status);
            }
        }

        // The window: an empty field is refused at once; a complete licence goes to the licence server, which refuses:
        // auto-start stays off and the window shows the server's reason.
        [Fact]
        public void LicenceEnteredInTheWindowIsRefusedByTheServer()
        {
            using (var b = Start())
            {
                Assert.True(Boss.WaitFor(() => OpenWindow() != null, 15));
                var window = OpenWindow();
                var boxes = window.Controls.OfType<TextBox>().ToList();
                var activate = window.Controls.OfType<Button>().Single();
                boxes[0].Text = "Ann";
                boxes[1].Text = "ann@studio.test";
                activate.PerformClick();
                Assert.Equal("Name, e-mail and license key are required.", StatusText(window));
                Assert.Null(b.boss.getSavedLicense());

                boxes[2].Text = "KEY-1234";
                activate.PerformClick();
                Assert.True(Boss.WaitFor(() => StatusText(window) == Refusal), StatusText(window));
                Assert.Equal("KEY-1234", b.boss.getSavedLicense().key);
                Assert.False(b.boss.settings.watchWorkFolder);
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine.Status == RenderMachine.STATUS_PAUSED));
            }
        }
            // A licence saved by an earlier run (local.lic, written on exit) is read back and checked at start: the server
        // refuses it, so the auto-start left on by that run is turned off. The timed check (master loop: every 5 minutes
        // offline, every 30 online too) reads the same licence, not valid since refused, and asks the server again.
        [Fact]
        public void SavedLicenceIsCheckedAtStartAndByTheTimedCheck()
        {
            using (var b = Start())
                b.boss.replaceSavedLicense("Ann", "ann@studio.test", "KEY-1234", false, null);
            Assert.True(Boss.WaitFor(() => File.Exists(LocalLic)));

            using (var b = Start(s => s.watchWorkFolder = true))
            {
                Assert.Equal("KEY-1234", b.boss.getSavedLicense()?.key);
                Assert.True(Boss.WaitFor(() => !b.boss.settings.watchWorkFolder && Licence(b).testedOnline));
                Assert.NotEqual(DateTime.MinValue, b.boss.getSavedLicense().lastCheckedOnline);

                ValidationResult timed = null;
                Assert.True(Boss.WaitFor(() => (timed = Licence(b).revalidateAll(null, null, false)) != null));
                Assert.False(timed.validLicense);
                var checkedOnline = b.boss.getSavedLicense().lastCheckedOnline;
                System.Threading.Thread.Sleep(50);
                Assert.True(Boss.WaitFor(() => Licence(b).revalidateAll(null, null, true) != null));
                Assert.True(Boss.WaitFor(() => b.boss.getSavedLicense().lastCheckedOnline > checkedOnline));
                Assert.False(b.boss.settings.watchWorkFolder);
            }
        }

        // A saved licence that fails the offline check (here: no name) does not validate, so auto-start stays refused.
        [Fact]
        public void SavedLicenceFailingTheOfflineCheckDoesNotValidate()
        {
            File.WriteAllText(LocalLic, Settings.Encode(Newtonsoft.Json.JsonConvert.SerializeObject(new License("", "ann@studio.test", "KEY-1234", false))));
            using (var b = Start())
            {
                Assert.Equal("KEY-1234", b.boss.getSavedLicense()?.key);
                var r = b.boss.toggleAutoStart(true);
                Assert.False(r.result);
                Assert.Equal("No valid license found", r.reason);
                Assert.False(b.boss.settings.watchWorkFolder);
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine.Status == RenderMachine.STATUS_UNLICENSED));
            }
        }

        // A licence the server refused is not valid, with the server unreachable too (the offline grace serves only a
        // licence the server accepted): auto-start is refused right after the refusal and after a restart, never Ready.
        [Fact]
        public void RefusedLicenceRefusesAutoStartWithTheServerUnreachable()
        {
            using (var b = Start())
            {
                b.boss.replaceSavedLicense("Ann", "ann@studio.test", "KEY-1234", false, null);
                Assert.True(Boss.WaitFor(() => Licence(b).testedOnline));
                web.Stop();
                Assert.False(b.boss.toggleAutoStart(true).result);
                Assert.NotEqual(RenderMachine.STATUS_READY, b.boss.thisMachine.Status);
            }
            Assert.True(Boss.WaitFor(() => File.Exists(LocalLic)));

            using (var b = Start())
            {
                Assert.Equal("KEY-1234", b.boss.getSavedLicense()?.key);
                Assert.False(b.boss.toggleAutoStart(true).result);
                Assert.False(b.boss.settings.watchWorkFolder);
                Assert.NotEqual(RenderMachine.STATUS_READY, b.boss.thisMachine.Status);
            }
        }

        // "recheck license" and "reset license" as another machine sends them (remote command, or its machines menu),
        // and the machines menu's reset sent to this machine.
        [Fact]
        public void RecheckAndResetLicenceByCommand()
        {
            using (var b = Start())
            {
                var other = new RemoteMachine("OTHER", "other-id");
                b.boss.replaceSavedLicense("Ann", "ann@studio.test", "KEY-1234", false, null);
                Assert.True(Boss.WaitFor(() => Licence(b).testedOnline));
                var checkedOnline = b.boss.getSavedLicense().lastCheckedOnline;
                System.Threading.Thread.Sleep(50);
                b.boss.executeCommandPacket(new CommandPacket { type = CommandType.Action, body = "recheck license", source = other });
                Assert.True(Boss.WaitFor(() => b.boss.getSavedLicense().lastCheckedOnline > checkedOnline));
                Assert.True(Licence(b).LocalNetFile.Exists);

                b.boss.executeCommandPacket(new CommandPacket { type = CommandType.Action, body = "reset license", source = other });
                Assert.Null(b.boss.getActiveLicense());
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine.Status == RenderMachine.STATUS_UNLICENSED));
                Assert.False(Licence(b).LocalNetFile.Exists);

                // the machines menu: Clear, confirmed, with this machine selected
                b.boss.replaceSavedLicense("Ann", "ann@studio.test", "KEY-1234", false, null);
                Assert.NotNull(b.boss.getActiveLicense());
                b.boss.sendActionToMachines("reset license", new List<RenderMachine> { b.boss.thisMachine });
                Assert.True(Boss.WaitFor(() => b.boss.getActiveLicense() == null));
                Assert.False(b.boss.settings.watchWorkFolder);
            }
        }
    }
}
