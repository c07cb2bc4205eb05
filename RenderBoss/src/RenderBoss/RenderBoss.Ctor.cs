global using QuaviBex;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        public RenderBoss(bool startOnTray)
        {
            parametricStartOnTray = startOnTray;
            MasterLoopPeriod = 250; // ms between master loop cycles
            log = new Logger(this);
            settings = new Settings(this);
            license = new LicenseManager(this);
            JobCleaner = new JobFileCleaner(this);
            commandQueue = new List<CommandToSend>();
            commandsPendingResponse = new Dictionary<string, CommandToSend>();
            aeCommsBuffer = new List<string>();
            folderCache = new FolderCache(IO.GetFilepathInAppFolder("folders.cache"));

            knownErrors = new string[0, 2]; // { text found in the AE line, message that replaces it }
            errorsToIgnore = new ErrorOrWarningToIgnore[0];
            // Slot 0 is the current job's logs folder, replaced by setCurrentRender
            warningsToIgnore = new List<ErrorOrWarningToIgnore> { new ErrorOrWarningToIgnore("Could not create the file '") };
            knownWarnings = new ErrorOrWarningToIgnore[0];
            // Notifications carry the index of the icon in this table
            toolTipIcons = new[] { ToolTipIcon.None, ToolTipIcon.Info, ToolTipIcon.Warning, ToolTipIcon.Error };
            ameRenders = new List<RenderJob>();
            exitCheck = () => Exiting;
            trayActive = new MenuItem();

            UI = new RenderBossUI(startOnTray, this);
            initialize();
        }
    }
}
