using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace dorvetra
{
    #region Class declaration
    /// <summary>
    /// Represents an individual playlist on the iPod.
    /// </summary>
    internal class iPodPlaylist : iPodBaseItem
    {
        #region Variables
        /// <summary>
        /// Three header bytes kept from the loaded file and written back unchanged; a new
        /// playlist's are all zero.
        /// </summary>
        private byte[] byFlags;
        private uint nTimestamp; // Timestamp
        private uint nSortOrder;
        public bool Master; // Master playlist flag
        public string Title;
        public ulong PlaylistID;
        internal List<iPodTrackItem> Items;
        #endregion
        #region Accessors
        /// <summary>
        /// Method for returning the title through the Object Browser
        /// </summary>
        /// <value>Calls <see cref="Title">Title</see></value>
        public string TitleString
        {
            get
            {
                return Title;
            }
        }
        #endregion
        #endregion
        #region Basic methods

        /// <summary>
        /// Creates a new <see cref="iPodPlaylist">iPodPlaylist</see> item.
        /// Inherits from <see cref="iPodBaseItem">iPodBaseItem</see> and 
        /// <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodPlaylist(iPodDatabase DB)
        {
            // A new playlist's header, as the titled constructor below makes it.
            nHeaderLength = (DB.iTunesDBVersion < 0x2B) ? 108u : 140u;
            byFlags = new byte[3];
            Items = new List<iPodTrackItem>();
            RootDB = DB;
        }

        /// <summary>
        /// Creates a new <see cref="iPodPlaylist">iPodPlaylist</see> item from a binary stream.
        /// Inherits from <see cref="iPodBaseItem">iPodBaseItem</see> and
        /// <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="BR">The source binary stream.</param>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodPlaylist(BinaryReader BR, iPodDatabase DB)
        {
            // Allocated before LoadFromBuffer because the parser writes into it directly.
            byFlags = new byte[3];
            Items = new List<iPodTrackItem>();
            RootDB = DB;
            LoadFromBuffer(BR);
        }

        /// <summary>
        /// Creates a new <see cref="iPodPlaylist">iPodPlaylist</see> item
        /// Inherits from <see cref="iPodBaseItem">iPodBaseItem</see> and 
        /// <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        /// <param name="sTitle">Title of the playlist.</param>
        public iPodPlaylist(iPodDatabase DB, string sTitle)
        {
            // Databases below version 0x2B get a 108-byte header, later ones 140; BinaryDump pads
            // the fixed fields out to this length.
            if (DB.iTunesDBVersion < 0x2B)
            {
                nHeaderLength = 108;
            }
            else
            {
                nHeaderLength = 140;
            }
            Master = false;
            nTimestamp = 0;
            byFlags = new byte[3];
            PlaylistID = DB.GetNewPlaylistID();
            nSortOrder = 1;
            Title = sTitle;
            Items = new List<iPodTrackItem>();
            RootDB = DB;
        }
        #endregion
        #region Infrastructure

        /// <summary>
        /// Gets the total length of a playlist and child tracks if any.
        /// Overrides <see cref="iPodBaseItem.Length">iPodBaseItem.Length</see>.
        /// </summary>
        public override uint Length
        {
            get
            {
                uint nLength = nHeaderLength;
                // A string mhod is 40 bytes of header plus UTF-16 text, so "Rock" adds 40 + 4 * 2
                // = 48 bytes. BinaryDump writes a null or empty title as "Untitled playlist".
                nLength += (uint)(40 + (String.IsNullOrEmpty(Title) ? "Untitled playlist" : Title).Length * 2);

                // Must stay in step with BinaryDump: the master writes one column-index mhod per
                // nMHOD52List entry and one jump table per nMHOD53List entry.
                if (Master)
                {
                    // nMHOD52List contains the column types in the database display.
                    // The constant is for the len of the mhod including extra bytes.
                    // 4 * RootDB.Tracks... := the list of IDs of each track sorted by that column
                    nLength += (uint)
                    (nMHOD52List.Length * (72 + 4 * RootDB.Tracks.Count));
                    // Each jump table is 40 bytes plus 12 per letter bucket; for example 5 buckets
                    // give 40 + 60 = 100.
                    foreach (uint nType in nMHOD53List)
                    {
                        nLength += (uint)(40 + 12 * JumpTableEntries(nType).Count);
                    }

                }
                // Every playlist item is a 76-byte mhip plus a 44-byte position mhod, which is 120
                // bytes per track.
                if (!Master)
                {
                    nLength += (uint)(120 * Items.Count);
                }
                else
                {
                    nLength += (uint)(120 * (RootDB.Tracks.Count));
                }
                return nLength;
            }
        }

        /// <summary>
        /// Dumps playlist contents to a binary stream.
        /// Overrides <see cref="iPodBaseItem.BinaryDump">BinaryDump</see>.
        /// </summary>
        /// <param name="BW">The target stream to dump chunk data to.</param>
        public override void BinaryDump(BinaryWriter BW)
        {
            uint nCounter;

            // Zero-fill the whole header first and seek back, so every skipped field and the tail
            // padding are written as zeros.
            BW.Write(new byte[nHeaderLength]);
            BW.Seek((int)(0 - nHeaderLength), SeekOrigin.Current);
            BW.Write(Constants.MHYP); //mhyp
            BW.Write(nHeaderLength); //headerLen
            BW.Write(Length); // Total length
            // One title mhod, plus the column and jump-table mhods for the master.
            BW.Write((uint)(1 +
                (Master ? (nMHOD52List.Length +
                nMHOD53List.Length) : 0))); // Number of mhods following; the original = 1
            if (!Master)
            {
                BW.Write(Items.Count);
            }
            else
            {
                BW.Write(RootDB.Tracks.Count);
            }
            BW.Write(Master ? (byte)1 : (byte)0);
            BW.Write(byFlags[0]);
            BW.Write(byFlags[1]);
            BW.Write(byFlags[2]);
            BW.Write(nTimestamp); // Timestamp
            BW.Write(PlaylistID); // Playlist ID
            // Skips 4 bytes and writes a 1 that LoadFromBuffer never reads; the loader skips these
            // 8 bytes as a block.
            BW.Seek(4, SeekOrigin.Current);
            BW.Write((byte)1);
            BW.Seek(3, SeekOrigin.Current);
            BW.Write(nSortOrder); // Sort Order
            // 48 bytes of fixed fields have been written so far; seek to the end of the zeroed
            // header.
            BW.Seek((int)nHeaderLength - 48, SeekOrigin.Current);
            // The title mhod is always written, so the mhod count above always includes it, even
            // for an empty title.
            if (!String.IsNullOrEmpty(Title))
            {
                iPodBaseItem.DumpStringMHOD(BW, 1, Title);
            }
            else
            {
                iPodBaseItem.DumpStringMHOD(BW, 1, "Untitled playlist");
            }

            if (!Master)
            {
                nCounter = 1;
                foreach (iPodTrackItem Item in Items)
                {
                    // Zero-fill then seek back so the skipped fields of the 76-byte mhip stay
                    // zero.
                    BW.Write(new byte[76]);
                    BW.Seek(-76, SeekOrigin.Current);
                    BW.Write(Constants.MHIP);
                    BW.Write((uint)76);
                    BW.Write((uint)120);
                    BW.Write((byte)1);
                    BW.Seek(11, SeekOrigin.Current);
                    BW.Write(Item.TrackID16);
                    BW.Seek(48, SeekOrigin.Current);
                    // Position mhod of type 100 that follows each mhip; nCounter numbers the items
                    // from 1.
                    BW.Write(new byte[44]);
                    BW.Seek(-44, SeekOrigin.Current);
                    BW.Write(Constants.MHOD);
                    BW.Write((uint)24);
                    BW.Write((uint)44);
                    BW.Write((uint)100);
                    BW.Seek(8, SeekOrigin.Current);
                    BW.Write(nCounter++);
                    BW.Seek(16, SeekOrigin.Current);
                }
            }
            else
            {
                // The master playlist is written with its tracks sorted by ID.

                List<iPodTrackItem> IDSortedTracks =
                    new List<iPodTrackItem>(RootDB.Tracks);

                // The column mhods store indexes into this ID-sorted list, and the mhips below
                // follow the same order, so both must use the same sort.
                IDSortedTracks.Sort(new Utilities.IDSortCompare());

                foreach (uint nType in nMHOD52List)
                {
                    DumpPlaylistMHODs(BW, nType, IDSortedTracks);
                }


                nCounter = 1;
                foreach (iPodTrackItem Item in IDSortedTracks)
                {
                    // Same 120-byte item layout as the non-master loop above.
                    BW.Write(new byte[76]);
                    BW.Seek(-76, SeekOrigin.Current);
                    BW.Write(Constants.MHIP);
                    BW.Write((uint)76);
                    BW.Write((uint)120);
                    BW.Write((byte)1);
                    BW.Seek(11, SeekOrigin.Current);
                    BW.Write(Item.TrackID16);
                    BW.Seek(48, SeekOrigin.Current);
                    BW.Write(new byte[44]);
                    BW.Seek(-44, SeekOrigin.Current);
                    BW.Write(Constants.MHOD);
                    BW.Write((uint)24);
                    BW.Write((uint)44);
                    BW.Write((uint)100);
                    BW.Seek(8, SeekOrigin.Current);
                    BW.Write(nCounter++);
                    BW.Seek(16, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// Parses playlist data from a binary stream.
        /// Overrides <see cref="iPodBase.LoadFromBuffer">LoadFromBuffer</see>.
        /// </summary>
        /// <param name="BR">The source stream</param>
        protected override void LoadFromBuffer(BinaryReader BR)
        {
            uint i, nType, nTrackID, nChunkLength, nMHODCount, nMHIPCount;
            byte[] byBuffer;
            iPodTrackItem CurrTrack = null;

            // On a bad magic the parser returns with nOrigLength still unset, which the playlist
            // list loader treats as a failed playlist.
            if (BR.ReadUInt32() != Constants.MHYP)
            {
                Console.WriteLine("Found something other than an mhyp at nOffset = " +
                    (BR.BaseStream.Position - 4));
                return;
            }

            nHeaderLength = BR.ReadUInt32();
            nOrigLength = BR.ReadUInt32();
            nMHODCount = BR.ReadUInt32();
            nMHIPCount = BR.ReadUInt32(); // Number of tracks
            Master = BR.ReadByte() == 1;
            byFlags[0] = BR.ReadByte();
            byFlags[1] = BR.ReadByte();
            byFlags[2] = BR.ReadByte();
            nTimestamp = BR.ReadUInt32(); // Timestamp
            PlaylistID = BR.ReadUInt64(); // Playlist ID
            // Skips the 8 bytes BinaryDump writes after the playlist ID.
            BR.BaseStream.Seek(8, SeekOrigin.Current);
            nSortOrder = BR.ReadUInt32(); // Sort Order
            // Of the 48 header bytes, 40 were read or skipped here; together with the 8 skipped
            // bytes this reaches the end of the header.
            BR.BaseStream.Seek(nHeaderLength - 48, SeekOrigin.Current);

            for (i = 0; i < nMHODCount; i++)
            {
                // Assume all our mhods are string ones for now.

                BR.BaseStream.Seek(8, SeekOrigin.Current);
                nChunkLength = BR.ReadUInt32();
                nType = BR.ReadUInt32();
                if (nType == 1)
                {
                    // Skip the rest of the 40-byte string mhod header before the UTF-16 text.
                    BR.BaseStream.Seek(24, SeekOrigin.Current);
                    // The length must cover the 40-byte header and the text must fit in the
                    // stream; if not, parsing stops with the title unset.
                    if (nChunkLength < 40 ||
                        nChunkLength - 40 > BR.BaseStream.Length - BR.BaseStream.Position)
                    {
                        Console.WriteLine("Found an invalid string length at nOffset = " +
                            BR.BaseStream.Position);
                        return;
                    }
                    byBuffer = BR.ReadBytes((int)(nChunkLength - 40));
                    Title = Encoding.Unicode.GetString(byBuffer);
                }
                else
                {
                    // 16 bytes of the mhod have been read, so skip the rest of it.
                    BR.BaseStream.Seek(nChunkLength - 16, SeekOrigin.Current);
                }
            }

            CurrTrack = null;
            for (i = 0; i < nMHIPCount; i++)
            {
                if (BR.ReadUInt32() != Constants.MHIP)
                {
                    Console.WriteLine("Found something other than an mhip at nOffset = " +
                        (BR.BaseStream.Position - 4));
                    return;
                }

                BR.BaseStream.Seek(4, SeekOrigin.Current);
                nChunkLength = BR.ReadUInt32();
                BR.BaseStream.Seek(12, SeekOrigin.Current);
                // The track ID, matched against TrackID16.
                nTrackID = BR.ReadUInt32();
                // Tracks must be loaded before playlists for any item to resolve; items with
                // unknown IDs are dropped.
                if (RootDB.Tracks != null)
                {
                    CurrTrack = RootDB.Tracks.Find(
                        delegate(iPodTrackItem Item)
                        {
                            return Item.TrackID16 == nTrackID;
                        });
                }
                // 28 bytes of the mhip have been read; skipping by its total length also passes
                // over the trailing position mhod.
                BR.BaseStream.Seek((int)nChunkLength - 28, SeekOrigin.Current);

                // Master items are not stored, because the master is always rebuilt from
                // RootDB.Tracks.
                if (!Master
                    && CurrTrack != null) // Don't deal with playlist items here if Master
                {
                    Items.Add(CurrTrack);
                }
            }
        }

        /// <summary>
        /// Dumps mhod chunks for a master playlist's column headers and jump tables.
        /// </summary>
        /// <param name="BW">The target stream</param>
        /// <param name="nSortBy">The type of column to refer to</param>
        /// <param name="IDSortedList">List of tracks sorted by ID</param>
        private void DumpPlaylistMHODs(BinaryWriter BW, uint nSortBy, List<iPodTrackItem> IDSortedList)
        {
            int i;
            // A copy, so that sorting here leaves RootDB.Tracks and the ID-sorted list untouched.
            List<iPodTrackItem> Tracks = new List<iPodTrackItem>(RootDB.Tracks);
            IComparer<iPodTrackItem> SortComparer = null;

            switch (nSortBy)
            {
                case 3:
                    SortComparer = new Utilities.TitleSortCompare();
                    break;
                case 4:
                    SortComparer = new Utilities.AlbumSortCompare();
                    break;
                case 5:
                case 36:
                    SortComparer = new Utilities.ArtistSortCompare();
                    break;
                case 7:
                    SortComparer = new Utilities.GenreSortCompare();
                    break;
                case 18:
                    SortComparer = new Utilities.ComposerSortCompare();
                    break;
                case 35:
                    SortComparer = new Utilities.AlbumArtistSortCompare();
                    break;
                case 6:
                case 29:
                case 30:
                case 31:
                case 32:
                case 33:
                case 34:
                    break; //No change. Since this is only called with these sort criteria anyway
            }

            // Sort list by particular criteria
            if (SortComparer != null)
            {
                // Types with no comparer keep the order of RootDB.Tracks.
                Tracks.Sort(SortComparer);
            }

            // Move unicode characters to end of the list
            for (i = 0; i < Tracks.Count; i++)
            {
                // Tracks whose first sort character sorts below 'A' are rotated to the end of the
                // index. This assumes they all sort to the front of the list.
                if (Tracks[i].GetFirstSortChar(nSortBy) >= 'A') // Break at first ASCII character
                {
                    break;
                }
            }
            if (i > 0)
            {
                List<iPodTrackItem> MovedItems = Tracks.GetRange(0, i);
                Tracks.RemoveRange(0, i);
                Tracks.AddRange(MovedItems);
            }

            // Dump column header MHOD
            BW.Write(new byte[24]);
            BW.Seek(-24, SeekOrigin.Current);
            BW.Write(Constants.MHOD);
            BW.Write((uint)24);
            // 72 bytes of header and padding plus one 4-byte index per track, matching the Length
            // estimate.
            BW.Write((uint)(72 + 4 * Tracks.Count));
            BW.Write((uint)52);
            BW.Seek(8, SeekOrigin.Current);
            BW.Write(nSortBy); // Sort order (?)
            BW.Write((uint)Tracks.Count); // Number of tracks referenced
            BW.Write(new byte[40]);
            foreach (iPodTrackItem Item in Tracks)
            {
                // IndexOf is a linear search, so writing this column costs time proportional to
                // the square of the track count.
                BW.Write(IDSortedList.IndexOf(Item)); // TrackID offset into a list of tracks
            }

            // Dump jump table
            if (nSortBy <= 29)
            {
                Hashtable JumpTable = JumpTableEntries(nSortBy);
                BW.Write(Constants.MHOD);
                BW.Write((uint)24);
                BW.Write((uint)(40 + 12 * JumpTable.Count));
                BW.Write((uint)53);
                BW.Write(new byte[8]);
                BW.Write(nSortBy);
                BW.Write((uint)27); // No idea
                BW.Write(new byte[8]);
                int nTotalCount = 0;
                // Each entry is a UTF-16 letter, 3 skipped bytes, a start index and a count.
                for (char cTemp = 'A'; cTemp <= 'Z'; cTemp++)
                {
                    if (JumpTable[cTemp] != null)
                    {
                        // BinaryWriter.Write(char) uses the writer's encoding, so this is 1 byte
                        // only with a single-byte or UTF-8 encoding.
                        BW.Write(cTemp);
                        BW.Seek(3, SeekOrigin.Current);
                        // The start index is looked up only for the first letter; later letters
                        // start where the previous count ended.
                        if (nTotalCount == 0) // First one only
                        {
                            nTotalCount = Tracks.IndexOf(
                            Tracks.Find(delegate(iPodTrackItem Item)
                            {
                                return (Char.ToUpperInvariant(Item.GetFirstSortChar(nSortBy)) == cTemp);
                            }));
                        }
                        BW.Write(nTotalCount);
                        BW.Write((int)JumpTable[cTemp]);
                        nTotalCount += (int)JumpTable[cTemp];
                    }
                }
                // The '0' bucket holds all non-letter first characters and is placed after 'Z',
                // matching the rotation above.
                if (JumpTable['0'] != null)
                {
                    BW.Write('0');
                    BW.Seek(3, SeekOrigin.Current);
                    BW.Write(nTotalCount);
                    BW.Write((int)JumpTable['0']);
                }
            }
        }

        /// <summary>
        /// Returns a hashtable of letter counts corresponding to each
        /// datatype in a master playlist
        /// </summary>
        /// <param name="nSortBy">Type of metadata we are sorting by</param>
        private Hashtable JumpTableEntries(uint nSortBy)
        {
            char cFirst;
            Hashtable Counts = new Hashtable();
            foreach (iPodTrackItem Track in RootDB.Tracks)
            {
                // Upper-cased, so that a lowercase letter counts under its letter as it sorts.
                cFirst = Char.ToUpperInvariant(Track.GetFirstSortChar(nSortBy));
                // Anything outside A to Z is counted under '0'.
                if (cFirst < 'A' || cFirst > 'Z')
                {
                    cFirst = '0';
                }

                if (Counts[cFirst] != null)
                {
                    Counts[cFirst] = (int)(Counts[cFirst]) + 1;
                }
                else
                {
                    Counts[cFirst] = 1;
                }
            }
            return Counts;
        }
        #endregion
        public void RemoveReferencesTo(iPodTrackItem Track)
        {
            // The master holds no Items of its own; its contents come from RootDB.Tracks.
            if (Master)
            {
                return;
            }

            Items.RemoveAll(Item => Item == Track);
            return;
        }

        /// <summary>
        /// Column types written for the master playlist; the jump-table list must stay a subset,
        /// and both feed Length and BinaryDump.
        /// </summary>
        private static uint[] nMHOD52List = { 3, 4, 5, 7, 18, 29, 30, 31, 36, 35 };
        private static uint[] nMHOD53List = { 3, 4, 5, 7, 18, 29 };
    }
}
