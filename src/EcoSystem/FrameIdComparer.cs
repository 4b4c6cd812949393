using System.Collections.Generic;

namespace ALDATO.EcoSystem
{
	/// <summary>
	/// Orders ID3v2 frames by their frame id.
	/// </summary>
	public class FrameIdComparer : IComparer<TagLib.Id3v2.Frame>
	{
		public int Compare(TagLib.Id3v2.Frame x, TagLib.Id3v2.Frame y)
		{
			return string.CompareOrdinal(x.FrameId.ToString(), y.FrameId.ToString());
		}
	}
}
