using System;
using System.Collections.Generic;
using System.IO;

namespace dorvetra
{
    /// <summary>
    /// Track comparers for sorting, and the readers of tags and stats from audio files.
    /// </summary>
    internal static class Utilities
    {
        #region Comparers

        /// <summary>
        /// Orders tracks by TrackID16, the order the track list and the master playlist use.
        /// </summary>
        internal class IDSortCompare : IComparer<iPodTrackItem>
        {
            public int Compare(iPodTrackItem A, iPodTrackItem B)
            {
                return A.TrackID16.CompareTo(B.TrackID16);
            }
        }

        /// <summary>
        /// Orders tracks by one of their sort keys, case-insensitive and culture-aware, so that
        /// digits and signs come before letters.
        /// </summary>
        internal class SortKeyCompare : IComparer<iPodTrackItem>
        {
            private Func<iPodTrackItem, string> SortKey;

            protected SortKeyCompare(Func<iPodTrackItem, string> Key)
            {
                SortKey = Key;
            }

            public int Compare(iPodTrackItem A, iPodTrackItem B)
            {
                return String.Compare(SortKey(A), SortKey(B), StringComparison.CurrentCultureIgnoreCase);
            }
        }

        internal class TitleSortCompare : SortKeyCompare
        {
            public TitleSortCompare() : base(Track => Track.sSSTitle) { }
        }

        internal class AlbumSortCompare : SortKeyCompare
        {
            public AlbumSortCompare() : base(Track => Track.sSSAlbum) { }
        }

        internal class ArtistSortCompare : SortKeyCompare
        {
            public ArtistSortCompare() : base(Track => Track.sSSArtist) { }
        }

        internal class GenreSortCompare : SortKeyCompare
        {
            public GenreSortCompare() : base(Track => Track.sSSGenre) { }
        }

        internal class ComposerSortCompare : SortKeyCompare
        {
            public ComposerSortCompare() : base(Track => Track.sSSComposer) { }
        }

        internal class AlbumArtistSortCompare : SortKeyCompare
        {
            public AlbumArtistSortCompare() : base(Track => Track.sSSAlbumArtist) { }
        }
        #endregion
        #region Audio files

        /// <summary>
        /// Lets TagLibSharp read a reader's stream and leaves it open for the next call.
        /// </summary>
        private class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            private Stream BaseStream;

            public StreamAbstraction(Stream S)
            {
                BaseStream = S;
            }

            public string Name { get { return "stream"; } }
            public Stream ReadStream { get { return BaseStream; } }
            public Stream WriteStream { get { return BaseStream; } }
            public void CloseStream(Stream S) { }
        }

        /// <summary>
        /// Opens the reader's stream from its start as a file of the given mime type.
        /// </summary>
        private static TagLib.File OpenFile(BinaryReader BR, string sMimeType)
        {
            BR.BaseStream.Seek(0, SeekOrigin.Begin);
            return TagLib.File.Create(new StreamAbstraction(BR.BaseStream), sMimeType,
                TagLib.ReadStyle.Average);
        }

        /// <summary>
        /// Copies a file's tags into a track. The string setters throw on null, so a missing tag
        /// goes in as "".
        /// </summary>
        private static void GetMetaData(TagLib.File F, iPodTrackItem Track)
        {
            TagLib.Tag T = F.Tag;
            Track.Title = T.Title ?? "";
            Track.Artist = T.FirstPerformer ?? "";
            Track.Album = T.Album ?? "";
            Track.AlbumArtist = T.FirstAlbumArtist ?? "";
            Track.Genre = T.FirstGenre ?? "";
            Track.Composer = T.FirstComposer ?? "";
            Track.SortingTitle = T.TitleSort ?? "";
            Track.SortingArtist = T.FirstPerformerSort ?? "";
            Track.SortingAlbum = T.AlbumSort ?? "";
            Track.SortingAlbumArtist = T.FirstAlbumArtistSort ?? "";
            Track.SortingComposer = T.FirstComposerSort ?? "";
            Track.TrackNum = (int)T.Track;
            Track.DiscNum = (int)T.Disc;
            if (T.Year > 0)
            {
                Track.ReleaseDate = new DateTime((int)T.Year, 1, 1);
            }
        }

        /// <summary>
        /// Copies a file's length, bitrate and sample rate into a track.
        /// </summary>
        private static void GetStats(TagLib.File F, iPodTrackItem Track)
        {
            Track.Length_ms = (uint)F.Properties.Duration.TotalMilliseconds;
            Track.Bitrate = (uint)F.Properties.AudioBitrate;
            Track.Samplerate = (uint)F.Properties.AudioSampleRate;
        }

        public static void GetMP3MetaData(BinaryReader BR, iPodTrackItem Track)
        {
            GetMetaData(OpenFile(BR, "taglib/mp3"), Track);
        }

        /// <summary>
        /// Reads an MP3 file's stats; its bitrate is variable when the first frame holds a Xing
        /// or VBRI header.
        /// </summary>
        public static void GetMP3Stats(BinaryReader BR, iPodTrackItem Track)
        {
            TagLib.File F = OpenFile(BR, "taglib/mp3");
            GetStats(F, Track);
            Track.BitrateType = (uint)TagLib.AudioHeader.BitrateType.Constant;
            foreach (TagLib.ICodec Codec in F.Properties.Codecs)
            {
                if (Codec is TagLib.Mpeg.AudioHeader)
                {
                    TagLib.Mpeg.AudioHeader Header = (TagLib.Mpeg.AudioHeader)Codec;
                    if (Header.XingHeader.Present || Header.VBRIHeader.Present)
                    {
                        Track.BitrateType = (uint)TagLib.AudioHeader.BitrateType.Variable;
                    }
                }
            }
        }

        public static void GetM4AMetaData(BinaryReader BR, iPodTrackItem Track)
        {
            GetMetaData(OpenFile(BR, "taglib/m4a"), Track);
        }

        /// <summary>
        /// Reads an M4A file's stats; it is Video when it holds a video stream, else Audio.
        /// </summary>
        public static void GetM4AStats(BinaryReader BR, iPodTrackItem Track)
        {
            TagLib.File F = OpenFile(BR, "taglib/m4a");
            GetStats(F, Track);
            Track.MediaType = ((F.Properties.MediaTypes & TagLib.MediaTypes.Video) != 0) ? 2u : 1u;
        }
        #endregion
    }
}
