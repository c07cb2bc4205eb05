/*
 * Describes one render output: path, local equivalent path, name, index, settings, owning queue
 * item and matching video output.
 */
namespace RenderBoss {
	public class AERenderOutput {
		public string filepath;
		public string equivalentLocalFilepath;
		public string name;
		public int index;
		internal AERenderQueueItem parent;
		public object settings;
		internal AERenderOutput matchingVideoOutput { get; set; }
		internal string matchingVideoOutputFile { get; set; }
	}
}
