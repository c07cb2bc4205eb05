/*
 * Holds an effect's match name, display name and frame count.
 */
namespace RenderBoss{
	public class AEEffect {
		public string name;
		public string matchName;
		public int frameDuration = 0;
		public AEEffect(string MatchName, string Name) { name = Name; matchName = MatchName; }
	}
}
