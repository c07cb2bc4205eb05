using System.IO;
using QuaviBex;
using RenderBoss;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        // rb_gui's Main: the constructor builds the window and initialises; the work folder comes from info.jat.
        [Fact]
        public void StartsWithTheSavedWorkFolderAndItsWindow()
        {
            using (var b = new Boss())
            {
                Assert.NotNull(RenderBoss.RenderBoss.UI);
                Assert.Equal(IO.NormalizeDir(b.workFolder), IO.NormalizeDir(b.boss.settings.workfolder));
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine != null));
                Assert.Equal(RenderMachine.STATUS_UNLICENSED, b.boss.thisMachine.Status);
            }
        }
    }
}
