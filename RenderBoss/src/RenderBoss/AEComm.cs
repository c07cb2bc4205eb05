/*
 * Incrementally reads a text file of semicolon-separated key;value lines and turns each block into
 * an AECommPacket, with blocks separated by a line holding only '-'. readPending remembers how far
 * the file has been read and passes only new text to parseLines. It then returns just the packets
 * that call appended to the shared buffer. A packet's frame number comes from an explicit frame
 * line, or failing that from the last parenthesised number in its info text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenderBoss
{
	public class AEComm
	{
		public FileInfo file;
		List<AECommPacket> buffer = new List<AECommPacket>();
		long lastPosition = 0;

		public AEComm(string filepath)
		{
			if (filepath != null) file = new FileInfo(filepath);
		}
		public void clear()
		{
			buffer.Clear();
			lastPosition = 0;
		}
		public AECommPacket[] readPending()
		{
			// Refresh is needed because FileInfo caches Exists and Length. A length below
			// lastPosition means the file was replaced or truncated, so the buffer and position
			// restart from zero.
			file.Refresh();
			if (!file.Exists) return new AECommPacket[0];
			if(lastPosition > file.Length) clear();
			if(file.Length - lastPosition == 0)
			{
				Logger.Add("Out File hasn't changed", typeof(AEComm).Name, false);
				return new AECommPacket[0];
			}
			string str = QuaviBex.IO.ReadFileText(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, lastPosition);
			string[] lines = str.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			lastPosition = file.Length;
			// Packets from index preLength on were added by this parse, so the returned array
			// holds only what this call found.
			int preLength = buffer.Count;
			parseLines(lines);
			List<AECommPacket> outlist = new List<AECommPacket>();
			for(int i = preLength; i < buffer.Count; i++) { outlist.Add(buffer[i]); }
			return outlist.ToArray();
		}
		/// <summary>
		/// Takes the text after the last '(' and before the next ')' and parses it, so 'Frame (42)'
		/// gives 42. A '(' at index 0 is ignored, and null, empty or non-numeric text gives -1.
		/// </summary>
		public static int extractFrameNumber(string line) //only works on un-sorted.
		{
			int frameNumber = -1;
			if (line == null) return frameNumber;
			try
			{
				int ind1 = line.LastIndexOf('(');
				string textFrameNumber = line;
				if (ind1 > 0 && ind1 < line.Length) textFrameNumber = line.Substring(ind1 + 1);
				ind1 = textFrameNumber.IndexOf(')');
				if (ind1 > 0 && ind1 < textFrameNumber.Length) textFrameNumber = textFrameNumber.Substring(0, ind1);
				frameNumber = int.Parse(textFrameNumber);
			}
			catch (Exception)
			{
				return -1;
			}
			return frameNumber;
		}
		public void print()
		{
			foreach (AECommPacket pack in buffer)
			{
				Console.WriteLine(string.Format("------------\nFile: {0} - {1}\n", pack.outputIndex, pack.outputFile) +
					string.Format("{0} - Thread {1} RAM Usage: {2}\n", pack.timestamp, pack.threadNumber, pack.memoryInUse) + pack.info);
			}
		}
		/// <summary>
		/// cpack starts null on each call, so the first line of every call opens a new packet even
		/// without a '-' line. Each packet gets its frame through assignFrame when the next packet
		/// starts or the lines run out.
		/// </summary>
		public void parseLines(string[] lines)
		{
			AECommPacket cpack = null;
			int cframe = -1;
			foreach (string line in lines)
			{
				string[] vals = line.Split(new char[] { ';' });
				if (line.Trim().Equals("-") || cpack == null)
				{
					assignFrame(cpack, cframe);
					cframe = -1;
					cpack = new AECommPacket();
					buffer.Add(cpack);
				}
				if (vals.Length < 2)
				{
					continue;
				}
				// Text fields are rejoined with ';' so values may contain semicolons: 'info;a;b'
				// stores 'a;b'. Numeric fields use TryParse, which leaves 0 when the value is not
				// a number.
				if (vals[0].Equals("info")) cpack.info = string.Join(";", vals, 1, vals.Length - 1);
				else
				if (vals[0].Equals("out")) cpack.outputFile = string.Join(";", vals, 1, vals.Length - 1);
				if (vals[0].Equals("log")) cpack.log = string.Join(";", vals, 1, vals.Length - 1);
				else
				if (vals[0].Equals("ind")) int.TryParse(vals[1], out cpack.outputIndex);
				else
				if (vals[0].Equals("now")) long.TryParse(vals[1], out cpack.timestamp);
				else
				if (vals[0].Equals("elapsed")) long.TryParse(vals[1], out cpack.elapsed);
				else
				if (vals[0].Equals("mem")) long.TryParse(vals[1], out cpack.memoryInUse);
				else
				if (vals[0].Equals("nth")) int.TryParse(vals[1], out cpack.threadNumber);
				else
				if (vals[0].Equals("vid")) cpack.renderingVideo = vals[1].Equals("1");
				else
				if (vals[0].Equals("frame"))
					if (!int.TryParse(vals[1], out cframe)) cframe = -1;
			}
			try
			{
				assignFrame(cpack, cframe);
			}
			catch (Exception E)
			{
				Console.WriteLine(E.GetType().Name + ": " + E.Message);
			}
		}
		/// <summary>
		/// An explicit frame value wins; -1 means none was given, so the number is pulled from info
		/// instead.
		/// </summary>
		private static void assignFrame(AECommPacket pack, int frame)
		{
			if (pack == null) return;
			if (frame == -1) pack.frameNumber = extractFrameNumber(pack.info);
			else
				pack.frameNumber = frame;
		}
	}
	public class AECommPacket
	{
		public string info = null;
		public string log = null;
		public string outputFile = null;
		public long memoryInUse = 0;
		public long timestamp = 0;
		public long elapsed = 0;
		public int threadNumber = 0;
		public int outputIndex = 0;
		public int frameNumber = -1;
		public bool renderingVideo = false;
	}
}
