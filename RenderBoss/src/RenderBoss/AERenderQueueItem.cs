using System.Collections.Generic;

namespace RenderBoss
{
	public class AERenderQueueItem
	{
		public double fps = 0.0;
		public double compStartTime = 0.0;
		public double renderStartTime = 0.0;
		public double renderDuration = 0.0;
		public int frameWidth = 0;
		public int frameHeight = 0;
		internal bool wasOutputFolderEmpty = true;

		public bool enabled = true;
		public bool enableCanChange = false;
		public string finalRenderMachine = "";
		public string name = "";
		public string tempFramesPath = "";
		public int rqIndex = 0;
		public long totalPixels { get { return durationFrames * frameHeight * frameWidth; } private set { } }
		internal long absoluteFrameStart = -1; // For a video that matches a frames RQ, this gives the frame number the video in RQ starts rendering (sometimes different from startFrame if we're replacing existing frames), so indivividual videos have the correct starting timecode.
		internal long absoluteVideoFrameStart = -1; //For a frames RQ that matches a video, this gives the frame number the video in RQ starts rendering (sometimes different from startFrame if we're replacing existing frames), so individual frames have the correct starting timecode.
		internal long cachedVideoMillis = -1;
		public AEEffect[] effects = null;
		public string[] fonts { get; set; }
		public long startFrame = 0;
		public long endFrame = 0;
		private string[] _filesNeeded = null;
		private string[] _filesNeeded_original = null;
		public string[] filesNeeded_original { get { return _filesNeeded_original; } }
		public string[] filesNeeded { get { if (_filesNeeded == null) return new string[0]; return _filesNeeded; } set { _filesNeeded = value; if (_filesNeeded_original == null) _filesNeeded_original = value; } }
		internal AERenderQueueItem matchingVideoRqi = null;
		internal AERenderQueueItem matchingFramesRqi = null;
		public bool prerenderedByMMFrames { get { return matchingFramesRqi != null; } }
		public AERenderOutput[] outputs = null;
		internal List<string> missingFiles = null;
		internal List<string> mediaOffline = null;
		public string @file { get { if (outputs == null) return null; if (outputs.Length == 0) return string.Empty; return outputs[0].filepath; } private set { } }
		
		public long durationFrames { get { return endFrame - startFrame + 1; } private set { } }
		public bool skipExistingFrames = false;
		public bool isMultimachineSeq = false;
		public bool writingToNetwork = false;
		public bool hasVideoLayers = true;
		public bool hasVideoOutputs = true;
		internal bool pending = true; //check local render queue to make sure we need to populate this RQI. not loaded yet.
		internal bool errorsInFiles = false;
		internal bool renderingVideo = false;
		internal bool cleanedUp = false;
		internal bool NeedsTempFrames
		{
			get
			{
				if (effects == null) return true; //Release version always dumps frames
				return (hasVideoLayers && effects.Length != 0);
			}
		}

		internal string[] getInfoForStats()
		{
			if (effects == null) return new string[0];
			List<string> list = new List<string>();
			foreach (AEEffect effect in effects)
			{
				double perc = (durationFrames == 0) ? 0 : (double)effect.frameDuration / (double)durationFrames;
				list.Add(string.Format("{0},{1}", effect.matchName, perc));
			}
			return list.ToArray();
		}
	}
}
