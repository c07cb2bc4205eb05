/*
 * Describes trigger text to ignore, with separate flags for frame and video renders; the
 * constructor takes the frames flag before the video flag.
 */
namespace RenderBoss {
	public class ErrorOrWarningToIgnore {
		public string triggerText;
		public string description;
		public bool ignoreIfRenderingVideo = true;
		public bool ignoreIfRenderingFrames = true;
		public ErrorOrWarningToIgnore(string text, string description = null, bool onFrames = true, bool onVideo = true) {
			triggerText = text;
			ignoreIfRenderingVideo = onVideo;
			ignoreIfRenderingFrames = onFrames;
			this.description = description;
		}
	}
}
