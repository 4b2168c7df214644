// Stand-in: TagLibSharp has no TagLib.AudioHeader.BitrateType, which iPodTrackItem.BitrateType
// compares against; this supplies just that enum.
namespace TagLib
{
    public static class AudioHeader
    {
        /// <summary>
        /// How an audio stream's bitrate runs: constant, or variable (an MP3 with a Xing or VBRI
        /// header).
        /// </summary>
        public enum BitrateType
        {
            Constant,
            Variable
        }
    }
}
