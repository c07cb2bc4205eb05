/*
 * Holds the settings and metadata of one boss job: version and machine strings, source and target
 * paths, render options, memory use, frame totals, effects used and the render queue items. Most
 * strings default to empty, and the stop and notify flags default to true.
 */
using System.Collections.Generic;

namespace RenderBoss
{
	public class BossFileInfo {
		public string name { get; set; }//filename
		public string aeVersion { get; set; }
		public string sourceOs { get; set; }
		public string targetOs { get; set; }
		public string generatedBy { get; set; }
		public string scriptVersion { get; set; } = string.Empty;
		public string aepFilepath { get; set; }
		public string originalAepUri { get; set; }
		public string sourceMachine { get; set; } = string.Empty;
		public string targetMachine { get; set; } = string.Empty;
		public string aepSourceFolder { get; set; } = string.Empty;//include slash
		public string aepMachineFolder { get; set; } = string.Empty; //relative to sourceFolder and include slash
		public string aeExe { get; set; } //Exe file previously used to render.
		/// <summary>
		/// Returns the stored override when it holds non-whitespace text, otherwise falls back to
		/// aeExe; the setter only sets the override, so assigning null or whitespace restores the
		/// fallback.
		/// </summary>
		public string aeExeInUse { get { if (string.IsNullOrWhiteSpace(_exeInUse)) return aeExe; return _exeInUse; } set { _exeInUse = value; } }
		private string _exeInUse = null; //Exe in use by old versions of scripts that use 1 render machine. For backward compatibility.
		public string tempFramesTemplate { get; set; } = "Multi-Machine Sequence";
		public string outputHash { get; set; } = string.Empty;
		public double aeMemoryUse { get; set; }
		public string sourceAepFilepath { get; set; } = string.Empty;
		public string sourceAepUri { get; set; } = string.Empty;
		public long aepFileSize { get; set; } = 0;
		public long totalFrames { get; set; } = 0;
		/// <summary>
		/// A value above zero lets VideoMachineDistributor.execute call launchAME on a machine that
		/// received videos.
		/// </summary>
		public int finalVideoProcessing { get; set; } = 0;
		public bool forceOverwriteOfFrames { get; set; } = false;
		public bool rqisAreSplitIntoDifferentJobs { get; set; } = false;
		public bool multimachinifyOnRender { get; set; } = false; //if true, renders a full script instead of just boss jobs.
		public bool stopOnMissingEffects { get; set; } = true;
		public bool stopOnMissingFootage { get; set; } = true;
		public bool stopOnMissingFonts { get; set; } = true;
		public bool notifyRenderDone { get; set; } = true;
		public bool notifyErrors { get; set; } = true;
		public bool videoOnly { get; set; } = false;
		public bool includeTargetMachineNetwork { get; set; } = false;
		public AEEffect[] effectsUsed { get; set; }
		/// <summary>
		/// Zero makes VideoMachineDistributor.execute cancel before opening the distribution file.
		/// </summary>
		public int outputCount { get; set; }
		public List<AERenderQueueItem> renderQueueItems;
	}
}
