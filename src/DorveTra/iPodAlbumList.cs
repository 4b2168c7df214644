using System;
using System.IO;
using System.Collections;

namespace dorvetra
{
    /// <summary>
    /// Represents the list of albums on the iPod.
    /// </summary>
    internal class iPodAlbumList : iPodBase
    {
        #region Basic methods

        /// <summary>
        /// Creates a new <see cref="iPodAlbumList">iPodAlbumList</see> item from a binary 
        /// stream.
        /// Inherits from <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="BR">The source binary stream.</param>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodAlbumList(BinaryReader BR, iPodDatabase DB)
        {
            RootDB = DB;
            LoadFromBuffer(BR);
        }
        #endregion
        #region Infrastructure

        /// <summary>
        /// Gets the total length of the chunk.
        /// Overrides <see cref="iPodBase.Length">Length</see>.
        /// </summary>
        public override uint Length
        {
            get
            {
                // Album records are not kept from loading. They are rebuilt from tracks,
                // deduplicated by AlbumDataComparer, and must be built the same way as in
                // BinaryDump.
                uint nLength = nHeaderLength;

                // Fetch all mhias.
                Hashtable Albums = new Hashtable(new AlbumDataComparer());
                iPodAlbumItem Item;
                foreach (iPodTrackItem Track in RootDB.Tracks)
                {
                    // The counter is 0 here, assuming that the ID does not change the record's
                    // length.
                    Item = new iPodAlbumItem(Track.Album, Track.AlbumArtist, Track.SortingAlbumArtist, 0);
                    if (!Albums.ContainsKey(Item))
                    {
                        Albums.Add(Item, null);
                    }
                }

                foreach (DictionaryEntry Pair in Albums)
                {
                    nLength += ((iPodAlbumItem)Pair.Key).Length;
                }

                return nLength;
            }
        }

        /// <summary>
        /// Dumps chunk data to a binary stream.
        /// Overrides <see cref="iPodBase.BinaryDump">BinaryDump</see>.
        /// </summary>
        /// <param name="BW">The target stream to dump chunk data to.</param>
        public override void BinaryDump(BinaryWriter BW)
        {
            // Album IDs are numbered from 129. The counter rises for every track, so duplicates
            // leave gaps in the IDs.
            uint nCounter = 129;
            // Fetch all mhias.
            Hashtable Albums = new Hashtable(new AlbumDataComparer());
            iPodAlbumItem Item;
            foreach (iPodTrackItem Track in RootDB.Tracks)
            {
                Item = new iPodAlbumItem(Track.Album, Track.AlbumArtist, Track.SortingAlbumArtist, nCounter++);
                if (!Albums.ContainsKey(Item))
                {
                    Albums.Add(Item, null);
                }
            }

            BW.Write(Constants.MHLA);
            BW.Write(nHeaderLength);
            BW.Write(Albums.Count);
            BW.Write(new byte[nHeaderLength - 12]);
            // Hashtable order is unspecified, so the album order can vary between writes.
            foreach (DictionaryEntry Pair in Albums)
            {
                ((iPodAlbumItem)Pair.Key).BinaryDump(BW);
            }
        }

        /// <summary>
        /// Parses chunk data from a binary stream.
        /// Overrides <see cref="iPodBase.LoadFromBuffer">LoadFromBuffer</see>.
        /// </summary>
        /// <param name="BR">The source stream</param>
        protected override void LoadFromBuffer(BinaryReader BR)
        {
            long nStartPos;
            uint i, nCounter, nAlbumLen;

            nStartPos = BR.BaseStream.Position;

            if (BR.ReadUInt32() != Constants.MHLA) //mhla
            {
                Console.WriteLine("Found something other than an mhla at nOffset = " +
                    (BR.BaseStream.Position - 4));
                return;
            }

            nHeaderLength = BR.ReadUInt32();
            nCounter = BR.ReadUInt32(); // Number of albums

            BR.BaseStream.Seek(nHeaderLength - 12, SeekOrigin.Current);
            // Album records are skipped using their total length and are not parsed.
            for (i = 0; i < nCounter; i++)
            {
                BR.BaseStream.Seek(8, SeekOrigin.Current); // Skip mhia & len
                nAlbumLen = BR.ReadUInt32();
                // 12 bytes of the mhia have been read.
                BR.BaseStream.Seek(nAlbumLen - 12, SeekOrigin.Current);
            }

            // Zero only when the magic check failed.
            nOrigLength = (uint)(BR.BaseStream.Position - nStartPos);
        }
        #endregion
    }
}
