/*
 * Holds lists of boss, report, aep, output folder and output file paths, each starting empty, plus
 * three permission flags starting true.
 */
using System.Collections.Generic;

namespace RenderBoss
{
	class FileQueueListMenuItems
	{
		internal List<string> bossFiles { get; set; } = new List<string>();
		internal List<string> reportFiles = new List<string>();
		internal List<string> aepFiles = new List<string>();
		internal List<string> outputFolders = new List<string>();
		internal List<string> outputFiles = new List<string>();
		internal bool canShowReport = true;
		internal bool canRestartRender = true;
		internal bool canSkip = true;
	}
}
