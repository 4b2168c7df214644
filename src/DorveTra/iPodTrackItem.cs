/*
 * Represents one track record (an mhit block) and converts it to and from its binary form. A track
 * is built in one of four ways: read from an mhit block, filled from an audio file by the
 * Utilities helpers, copied from another track with new IDs from the owning iPodDatabase, or left
 * empty. RootDB.iTunesDBVersion drives the layout: HeaderLengthFromDBVersion sizes the header, and
 * BinaryDump and LoadFromBuffer add fields at the same version thresholds. Each non-null text
 * field becomes one child string chunk, which Length sizes and BinaryDump counts and writes. The
 * sSS properties turn the fields into sort keys for GetFirstSortChar.
 */
using System;
using System.Text;
using System.IO;
using TagLib;

namespace dorvetra
{
    class iPodTrackItem : iPodBaseItem
    {

        // --------------------------------------------------------
        // Header Data
        // --------------------------------------------------------

        private UInt32 nTrackID16;
        /// <summary>
        /// 64-bit database ID. BinaryDump writes it at offset 112 and, for database version 0x0C
        /// and up, again at 168; LoadFromBuffer reads only the copy at 112.
        /// </summary>
        private UInt64 nTrackDBID;
        private UInt32 nFileSize;
        private UInt32 nLength_ms;
        /// <summary>
        /// Two bytes dumped at offsets 28 and 29 exactly as held. The reading and empty
        /// constructors allocate them, while the copy constructor clones them only when the source
        /// has them; BitrateType and BinaryDump index into the array without a null check.
        /// </summary>
        public byte[] byBitrateType;
        private UInt32 nBitrate;
        /// <summary>
        /// Held in the on-disk form, the rate in Hertz shifted left 16 bits, so 44100 Hz is stored
        /// as 2890137600. Samplerate shifts it back, and only rates below 65536 Hz fit the shift
        /// without losing their high bits.
        /// </summary>
        private UInt32 nSamplerate;
        private Int32 nTrackNum;
        /// <summary>
        /// DateTime.MinValue means no release date; BinaryDump then leaves both the year field and
        /// the seconds field zero.
        /// </summary>
        private DateTime dtReleaseDate = DateTime.MinValue;
        private Int32 nDiscNum;
        private Int32 nVolume;
        private UInt32 nMediaType;
        /// <summary>
        /// Written and read at offset 352, and only for database version 0x14 and up.
        /// </summary>
        private Int32 nArtworkItemID;

        public UInt32 TrackID16 { get { return nTrackID16; } set { nTrackID16 = value; } }
        public UInt64 TrackDBID { get { return nTrackDBID; } set { nTrackDBID = value; } }
        public UInt32 FileSize { get { return nFileSize; } set { nFileSize = value; } }
        /// <summary>
        /// A zero is ignored, so a parser that finds no duration does not wipe a length already
        /// set.
        /// </summary>
        public UInt32 Length_ms { get { return nLength_ms; } set { if (value != 0) nLength_ms = value; } }
        public UInt32 Bitrate { get { return nBitrate; } set { nBitrate = value; } }
        // in Hertz
        public UInt32 Samplerate { get { return nSamplerate >> 16; } set { nSamplerate = value << 16; } }

        public UInt32 BitrateType
        {
            // Write-only. It takes a TagLib BitrateType value cast to uint: Constant and Variable
            // pick the marker in byte 0, any other value leaves byte 0 as it was, and byte 1 is
            // set to 0x01 in every case.
            set
            {
                byBitrateType[1] = 0x01; // Known value based on various iPod Dumps
                if (value == (uint)TagLib.AudioHeader.BitrateType.Constant)
                {
                    byBitrateType[0] = Constants.CBR;
                }
                else if (value == (uint)TagLib.AudioHeader.BitrateType.Variable)
                {
                    byBitrateType[0] = Constants.VBR;
                }
            }
        }
        public Int32 TrackNum { get { return nTrackNum; } set { nTrackNum = value; } }
        public Int32 DiscNum { get { return nDiscNum; } set { nDiscNum = value; } }
        public Int32 Volume { get { return nVolume; } set { nVolume = value; } }
        public UInt32 MediaType { get { return nMediaType;
        } set { 
            // Only 1 and 2 are kept; any other value, such as 0 or 8, becomes 1. LoadFromBuffer
            // goes through this setter, so a value read from disk is clamped the same way.
            if (value == 1 || value == 2)
            { 
            nMediaType = value; 
            } else
            {
                nMediaType = 1;
            }
        } }
        public int ArtworkItemID
        {
            get { return nArtworkItemID; }
            set { nArtworkItemID = value; }
        }
        public DateTime ReleaseDate
        {
            get { return dtReleaseDate; }
            set { dtReleaseDate = value; }
        }

        private String sTitle;
        private String sLocation;
        private String sArtist;
        private String sAlbum;
        private String sAlbumArtist;
        private String sGenre;
        private String sComposer;
        private String sSortingTitle;
        private String sSortingArtist;
        private String sSortingAlbum;
        private String sSortingAlbumArtist;
        private String sSortingComposer;

        public String Title
        {
            get { return sTitle; }
            // Empty text is stored as null, so no string chunk is written for it and the sort keys
            // fall back; every string setter below follows the same rule. Passing null throws,
            // since value.Length is read first.
            set { if (value.Length > 0) { sTitle = value; } else { sTitle = null; } }
        }

        public String Artist
        {
            get { return sArtist; }
            set { if (value.Length > 0) { sArtist = value; } else { sArtist = null; } }
        }

        public String Album
        {
            get { return sAlbum; }
            set { if (value.Length > 0) { sAlbum = value; } else { sAlbum = null; } }
        }

        public String AlbumArtist
        {
            get { return sAlbumArtist; }
            set { if (value.Length > 0) { sAlbumArtist = value; } else { sAlbumArtist = null; } }
        }

        public String Genre
        {
            get { return sGenre; }
            set { if (value.Length > 0) { sGenre = value; } else { sGenre = null; } }
        }

        public String Composer
        {
            get { return sComposer; }
            set { if (value.Length > 0) { sComposer = value; } else { sComposer = null; } }
        }

        public String SortingTitle
        {
            get { return sSortingTitle; }
            set { if (value.Length > 0) { sSortingTitle = value; } else { sSortingTitle = null; } }
        }

        public String SortingArtist
        {
            get { return sSortingArtist; }
            set { if (value.Length > 0) { sSortingArtist = value; } else { sSortingArtist = null; } }
        }

        public String SortingAlbum
        {
            get { return sSortingAlbum; }
            set { if (value.Length > 0) { sSortingAlbum = value; } else { sSortingAlbum = null; } }
        }

        public String SortingAlbumArtist
        {
            get { return sSortingAlbumArtist; }
            set { if (value.Length > 0) { sSortingAlbumArtist = value; } else { sSortingAlbumArtist = null; } }
        }

        public String SortingComposer
        {
            get { return sSortingComposer; }
            set { if (value.Length > 0) { sSortingComposer = value; } else { sSortingComposer = null; } }
        }

        /// <summary>
        /// Stored with ':' as the separator, as written to disk, and returned with '\'. Setting
        /// "Music\F00\a.mp3" stores "Music:F00:a.mp3"; a ':' already present in a set value also
        /// comes back as '\'.
        /// </summary>
        public String Location
        {
            get
            {
                if (sLocation != null)
                    return sLocation.Replace(':', '\\');
                else
                    return null;
            }
            set
            {
                if (value != null)
                    sLocation = value.Replace('\\', ':');
                else
                    sLocation = null;
            }

        }

        /// <summary>
        /// Filled only by the copy constructor or the setter; neither Length nor BinaryDump uses
        /// it.
        /// </summary>
        private String sCopyFromFilename;

        // Use this if you are going to be copying the file instead of ripping it.
        public String CopyFromFilename
        {
            get
            {
                return sCopyFromFilename;
            }
            set
            {
                sCopyFromFilename = value;
            }
        }
        public bool HasArt
        {
            // True whenever the AlbumArt field holds a bitmap; the artwork ID is not consulted.
            get
            {
                return (AlbumArt != null);
            }
        }

        public String TimeLength
        {
            get
            {
                // Whole minutes, then the leftover seconds padded to two digits. 215500 ms gives 3
                // and 35500 / 1000 = 35, so "3:35"; 65000 ms gives "1:05". Milliseconds below a
                // second are dropped.
                uint Minutes = (nLength_ms / 60000);
                return Minutes.ToString() + ":" + ((nLength_ms % 60000) / 1000).ToString("D2");
            }
        }

        public String DiscNumString
        {
            get
            {
                // Zero or negative disc numbers show as an empty string.
                if (DiscNum > 0)
                {
                    return DiscNum.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public iPodDatabase GetDB()
        {
            return RootDB;
        }

        /// <summary>
        /// BinaryDump does not write this; here only HasArt reads it.
        /// </summary>
        public System.Drawing.Bitmap AlbumArt;

        // --------------------------------------------------------
        // Constructor copies an existing track except for 
        // ID fields.
        // --------------------------------------------------------
        public iPodTrackItem(iPodDatabase DB, iPodTrackItem CopyFromTrack, String sFilename)
        {
            // --------------------------------------------------------
            // Take care of information passed in.
            // --------------------------------------------------------
            RootDB = DB;
            // Zero because this track was not read from disk. The header length comes from the
            // target database's version, not from the source track, so a copy is dumped in the
            // target database's layout.
            nOrigLength = 0;
            nHeaderLength = HeaderLengthFromDBVersion(RootDB.iTunesDBVersion);

            // --------------------------------------------------------
            // Generate new TrackIDs for this track.
            // --------------------------------------------------------
            nTrackID16 = RootDB.GetNewTrackID16();
            // Fresh IDs from the database keep the copy from sharing IDs with its source.
            nTrackDBID = RootDB.GetNewTrackDBID();

            // --------------------------------------------------------
            // Pull different variables from existing track.
            // --------------------------------------------------------
            nFileSize = CopyFromTrack.FileSize;
            nLength_ms = CopyFromTrack.Length_ms;
            if (CopyFromTrack.byBitrateType != null)
            {
                // Cloned so that changing the copy's bitrate bytes leaves the source untouched; if
                // the source has none, the copy's array stays unset.
                byBitrateType = (byte[])CopyFromTrack.byBitrateType.Clone();
            }
            nBitrate = CopyFromTrack.Bitrate;
            // The source getter returns Hertz, so this shift puts the value back into the stored
            // form.
            nSamplerate = CopyFromTrack.Samplerate << 16;
            nTrackNum = CopyFromTrack.TrackNum;
            nDiscNum = CopyFromTrack.nDiscNum;
            nVolume = CopyFromTrack.Volume;
            // Assigned to the field, so the MediaType setter's clamp is bypassed here.
            nMediaType = CopyFromTrack.MediaType;
            dtReleaseDate = CopyFromTrack.ReleaseDate;

            // This is really not to be copied, but only for use with copying from
            // a pre-existing track.
            if (CopyFromTrack.Title != null) { sTitle = String.Copy(CopyFromTrack.Title); }
            if (CopyFromTrack.Artist != null) { sArtist = String.Copy(CopyFromTrack.Artist); }
            if (CopyFromTrack.Album != null) { sAlbum = String.Copy(CopyFromTrack.Album); }
            if (CopyFromTrack.AlbumArtist != null) { sAlbumArtist = String.Copy(CopyFromTrack.AlbumArtist); }
            if (CopyFromTrack.Genre != null) { sGenre = String.Copy(CopyFromTrack.Genre); }
            if (CopyFromTrack.Composer != null) { sComposer = String.Copy(CopyFromTrack.Composer); }

            if (CopyFromTrack.SortingTitle != null) { sSortingTitle = String.Copy(CopyFromTrack.SortingTitle); }
            if (CopyFromTrack.SortingArtist != null) { sSortingArtist = String.Copy(CopyFromTrack.SortingArtist); }
            if (CopyFromTrack.SortingAlbum != null) { sSortingAlbum = String.Copy(CopyFromTrack.SortingAlbum); }
            if (CopyFromTrack.SortingAlbumArtist != null) { sSortingAlbumArtist = String.Copy(CopyFromTrack.SortingAlbumArtist); }
            if (CopyFromTrack.SortingComposer != null) { sSortingComposer = String.Copy(CopyFromTrack.SortingComposer); }

            // sLocation is not copied, so the new track dumps no location chunk until Location is
            // set; the artwork ID and AlbumArt are also left unset.
            sCopyFromFilename = sFilename;
        }

        // --------------------------------------------------------
        // Constructor reads from an mhit buffer or an audio file
        // --------------------------------------------------------
        public iPodTrackItem(BinaryReader BR, iPodDatabase DB, Int32 nSource)
        {
            // Allocated before loading, because LoadFromBuffer writes the two bitrate bytes
            // straight into it.
            byBitrateType = new byte[2];

            // Set before loading, because both load paths read RootDB.iTunesDBVersion.
            RootDB = DB;

            // A source value that matches no case leaves the track with only the array and the
            // database set.
            switch (nSource)
            {
                // --------------------------------------------------------
                // Read an mhit buffer from IPOD.
                // --------------------------------------------------------
                case (Int32)Source.IPOD:
                    // BR must be positioned at the start of the mhit block.
                    LoadFromBuffer(BR);
                    break;

                // --------------------------------------------------------
                // Create an mhit from an outside file
                // --------------------------------------------------------
                case ((Int32)Source.FILE_MP3):
                case ((Int32)Source.FILE_M4A):
                case ((Int32)Source.FILE_AAC):
                case ((Int32)Source.FILE_WAV):
                    LoadFromFile(BR, nSource);
                    break;
            }
        }

        // --------------------------------------------------------
        // Constructor for an empty track
        // --------------------------------------------------------
        public iPodTrackItem(iPodDatabase DB)
        {
            byBitrateType = new byte[2];
            RootDB = DB;
        }

        public override UInt32 Length
        {
            get
            {
                // Header bytes plus, for each non-null string, a 40-byte chunk header and two
                // bytes per UTF-16 unit. With a 0x184 (388) header and only a 4-character title,
                // the total is 388 + 40 + 8 = 436. The strings counted here must match those
                // counted at offset 12 and dumped at the end.
                UInt32 nTotal = nHeaderLength;
                if (sTitle != null) { nTotal = nTotal + (UInt32)(40 + sTitle.Length * 2); }
                if (sLocation != null) { nTotal = nTotal + (UInt32)(40 + sLocation.Length * 2); }
                if (sAlbum != null) { nTotal = nTotal + (UInt32)(40 + sAlbum.Length * 2); }
                if (sArtist != null) { nTotal = nTotal + (UInt32)(40 + sArtist.Length * 2); }
                if (sGenre != null) { nTotal = nTotal + (UInt32)(40 + sGenre.Length * 2); }
                if (sComposer != null) { nTotal = nTotal + (UInt32)(40 + sComposer.Length * 2); }
                if (sAlbumArtist != null) { nTotal = nTotal + (UInt32)(40 + sAlbumArtist.Length * 2); }
                if (sSortingArtist != null) { nTotal = nTotal + (UInt32)(40 + sSortingArtist.Length * 2); }
                if (sSortingTitle != null) { nTotal = nTotal + (UInt32)(40 + sSortingTitle.Length * 2); }
                if (sSortingAlbum != null) { nTotal = nTotal + (UInt32)(40 + sSortingAlbum.Length * 2); }
                if (sSortingAlbumArtist != null) { nTotal = nTotal + (UInt32)(40 + sSortingAlbumArtist.Length * 2); }
                if (sSortingComposer != null) { nTotal = nTotal + (UInt32)(40 + sSortingComposer.Length * 2); }
                return nTotal;
            }
        }

        public override void BinaryDump(BinaryWriter BW)
        {
            // The start position is kept so that, whatever version-dependent fields are written,
            // the stream can be placed exactly at the header's end before the string chunks.
            Int64 nStartPos = BW.BaseStream.Position;

            // --------------------------------------------------------
            // Clear out the bytes for the entire mhit header
            // --------------------------------------------------------
            BW.Write(new byte[nHeaderLength]);
            // Rewinding to the start means every gap skipped with Seek below reads as zero.
            BW.Seek(-((Int32)nHeaderLength), SeekOrigin.Current);

            BW.Write(Constants.MHIT);                // 0
            BW.Write(nHeaderLength);                 // 4
            BW.Write(Length);                        // 8

            // The sum is an int, so it is written as four bytes.
            BW.Write(((sTitle == null) ? 0 : 1) +
                     ((sLocation == null) ? 0 : 1) +
                     ((sAlbum == null) ? 0 : 1) +
                     ((sArtist == null) ? 0 : 1) +
                     ((sGenre == null) ? 0 : 1) +
                     ((sComposer == null) ? 0 : 1) +
                     ((sAlbumArtist == null) ? 0 : 1) +
                     ((sSortingArtist == null) ? 0 : 1) +
                     ((sSortingTitle == null) ? 0 : 1) +
                     ((sSortingAlbum == null) ? 0 : 1) +
                     ((sSortingAlbumArtist == null) ? 0 : 1) +
                     ((sSortingComposer == null) ? 0 : 1)); // 12

            BW.Write(nTrackID16);                    // 16
            BW.Write((byte)1);                       // 20 - Pretty boolean here
            BW.Seek(3, SeekOrigin.Current);          // 21

            BW.Write(0x4D503320);                    // 24 - File type ("MP3 ")

            BW.Write(byBitrateType[0]);              // 28 - See BitrateType
            BW.Write(byBitrateType[1]);              // 29 - See BitrateType

            BW.Seek(6, SeekOrigin.Current);          // 30

            BW.Write(nFileSize);                     // 36
            BW.Write(nLength_ms);                    // 40 - Length of song in milliseconds.
            BW.Write(nTrackNum);                     // 44 - Track number in album
            BW.Seek(4, SeekOrigin.Current);          // 48
            // Only the year of the release date is written here; with no date, the four zero bytes
            // stay.
            if (dtReleaseDate > DateTime.MinValue) { BW.Write(dtReleaseDate.Year); } else { BW.Seek(4, SeekOrigin.Current); } // 52
            BW.Write(nBitrate);                      // 56
            // The value is already shifted left 16 bits; see nSamplerate.
            BW.Write(nSamplerate);                   // 60
            BW.Write(nVolume);                       // 64

            // --------------------------------------------------------
            // 24 unknown bytes.
            // --------------------------------------------------------
            BW.Seek(24, SeekOrigin.Current);         // 68

            BW.Write(nDiscNum);                      // 92 - Disc Number

            BW.Seek(16, SeekOrigin.Current);         // 96
            BW.Write(nTrackDBID);                    // 112 - Database ID
            BW.Seek(4, SeekOrigin.Current);          // 120

            BW.Write((byte)0x1);                     // 124 - Some sort of boolean flag
            BW.Seek(1, SeekOrigin.Current);          // 125
            BW.Write((byte)0xFF);                    // 126 - Some sort of boolean flag
            BW.Seek(1, SeekOrigin.Current);          // 127
            BW.Write((UInt32)1);                     // 128
            BW.Seek(8, SeekOrigin.Current);          // 132

            // Seconds since 1904-01-01 as a UInt32, with fractions dropped; 2000-01-01 is 35064
            // days after it, so 35064 × 86400 = 3029529600.
            if (dtReleaseDate > DateTime.MinValue) { BW.Write((UInt32)(dtReleaseDate - new DateTime(1904, 1, 1)).TotalSeconds); } else { BW.Seek(4, SeekOrigin.Current); } // 140
            BW.Write((byte)12);                      // 144
            BW.Seek(7, SeekOrigin.Current);          // 145
            BW.Write((byte)0x01);                    // 152

            // Later versions carry longer headers, so each threshold adds fields further in.
            // Traced from 153, the 0x0C block ends at 212 after the media type; 0x12 skips on to
            // 292; 0x14 skips to 352 and writes the artwork ID there; 0x20 skips a further 128.
            // Each stays inside the header size HeaderLengthFromDBVersion gives for that version,
            // for example 212 < 0xF4 (244) for 0x0C.
            if (RootDB.iTunesDBVersion >= 0x0C)
            {
                BW.Seek(11, SeekOrigin.Current);         // 153
                BW.Write((byte)0x01);                    // 164
                BW.Seek(3, SeekOrigin.Current);          // 165
                BW.Write(nTrackDBID);                    // 168
                BW.Seek(2, SeekOrigin.Current);          // 176
                BW.Write((byte)0x01);                    // 178
                BW.Seek(29, SeekOrigin.Current);         // 179
                BW.Write(nMediaType);                    // 208

                if (RootDB.iTunesDBVersion >= 0x12)
                {
                    BW.Seek(80, SeekOrigin.Current);
                    if (RootDB.iTunesDBVersion >= 0x14)
                    {
                        BW.Seek(60, SeekOrigin.Current);
                        BW.Write(nArtworkItemID);
                        if (RootDB.iTunesDBVersion >= 0x20)
                        {
                            BW.Seek(128, SeekOrigin.Current);
                        }
                    }
                }
            }

            // --------------------------------------------------------
            // Done writing header information
            // --------------------------------------------------------
            BW.Seek((int)(nStartPos + nHeaderLength), SeekOrigin.Begin);

            // --------------------------------------------------------
            // Start writing child objects of this track
            // --------------------------------------------------------
            if (sTitle != null) { DumpStringMHOD(BW, 1, sTitle); }
            // Each type code written here is one that LoadFromBuffer maps back to the same field:
            // composer 12 is case 0x0C and album artist 22 is case 0x16. A dumped track therefore
            // reloads with the same strings.
            if (sLocation != null) { DumpStringMHOD(BW, 2, sLocation); }
            if (sAlbum != null) { DumpStringMHOD(BW, 3, sAlbum); }
            if (sArtist != null) { DumpStringMHOD(BW, 4, sArtist); }
            if (sGenre != null) { DumpStringMHOD(BW, 5, sGenre); }
            if (sComposer != null) { DumpStringMHOD(BW, 12, sComposer); }
            if (sAlbumArtist != null) { DumpStringMHOD(BW, 22, sAlbumArtist); }
            if (sSortingArtist != null) { DumpStringMHOD(BW, 23, sSortingArtist); }
            if (sSortingTitle != null) { DumpStringMHOD(BW, 27, sSortingTitle); }
            if (sSortingAlbum != null) { DumpStringMHOD(BW, 28, sSortingAlbum); }
            if (sSortingAlbumArtist != null) { DumpStringMHOD(BW, 29, sSortingAlbumArtist); }
            if (sSortingComposer != null) { DumpStringMHOD(BW, 30, sSortingComposer); }
        }

        protected override void LoadFromBuffer(BinaryReader BR)
        {
            // The start is kept so the chunk loop can begin at start + header length, skipping any
            // header bytes the version-dependent reads below leave unread.
            Int64 nStartPos = BR.BaseStream.Position;
            if (BR.ReadUInt32() == Constants.MHIT)
            {
                // ----------------------------------------------------------------
                // 0 to 3  (char[4]) : mhit signature
                // 4 to 7  (uint)    : header length
                // 8 to 11 (uint)    : total length
                // 12 to 15 (uint)   : number of child mhods (mhod are pieces of song data)
                // 16 to 19 (uint)   : track ID from iTunesDB (mhip section should contain the same track id)

                nHeaderLength = BR.ReadUInt32();
                // The total block length as stored; for writing, Length recomputes it from the
                // current strings.
                nOrigLength = BR.ReadUInt32();
                uint nMHODCount = BR.ReadUInt32();
                nTrackID16 = BR.ReadUInt32();

                // Offsets 20 to 27 are skipped and their values are not kept.
                BR.BaseStream.Seek(8, SeekOrigin.Current);

                byBitrateType[0] = BR.ReadByte();
                byBitrateType[1] = BR.ReadByte();


                // Offsets 30 to 35 are skipped; reading resumes at the file size at 36.
                BR.BaseStream.Seek(6, SeekOrigin.Current);

                nFileSize = BR.ReadUInt32();
                nLength_ms = BR.ReadUInt32();
                nTrackNum = BR.ReadInt32();
                BR.BaseStream.Seek(4, SeekOrigin.Current);
                Int32 nYear = BR.ReadInt32();
                // A non-positive year leaves the date unset; a positive one gives January 1 of
                // that year, which the timestamp below may replace.
                if (nYear > 0)
                {
                    dtReleaseDate = new DateTime(nYear, 1, 1);
                }
                nBitrate = BR.ReadUInt32();
                nSamplerate = BR.ReadUInt32();
                nVolume = BR.ReadInt32();
                // The 24 unknown bytes at 68 are skipped, then the disc number is read at 92.
                BR.BaseStream.Seek(24, SeekOrigin.Current);
                nDiscNum = BR.ReadInt32();

                BR.BaseStream.Seek(16, SeekOrigin.Current);
                nTrackDBID = BR.ReadUInt64();
                // Offsets 120 to 139 are skipped; the release timestamp is at 140, matching
                // BinaryDump.
                BR.BaseStream.Seek(20, SeekOrigin.Current);
                UInt32 nReleaseDate = BR.ReadUInt32();
                if (nReleaseDate > 0) // Seconds since 1904
                {
                    // The seconds times 10,000,000 ticks are added to 1904-01-01, so 3029529600
                    // gives 2000-01-01. This full date replaces the year-only date read at 52.
                    dtReleaseDate = new DateTime(new DateTime(1904, 1, 1).Ticks + (nReleaseDate * 10000000L));
                }


                // The position is 144 here, and 64 bytes on reaches offset 208, where BinaryDump
                // writes the media type. Going through MediaType clamps any value other than 1 or
                // 2 to 1.
                if (RootDB.iTunesDBVersion >= 0x0C)
                {
                    BR.BaseStream.Seek(64, SeekOrigin.Current);
                    MediaType = BR.ReadUInt32();
                }

                // From 212, 80 bytes on reaches 292, the same gap BinaryDump skips.
                if (RootDB.iTunesDBVersion >= 0x12)
                {
                    BR.BaseStream.Seek(76, SeekOrigin.Current);
                    BR.BaseStream.Seek(4, SeekOrigin.Current);
                }
                // From 292, 60 bytes on reaches 352. The chain holds because version 0x14 or above
                // also passes the 0x0C and 0x12 checks above.
                if (RootDB.iTunesDBVersion >= 0x14)
                {
                    BR.BaseStream.Seek(60, SeekOrigin.Current);
                    nArtworkItemID = BR.ReadInt32(); // 352
                }

                if (RootDB.iTunesDBVersion >= 0x20)
                {
                    BR.BaseStream.Seek(124, SeekOrigin.Current);
                    BR.BaseStream.Seek(4, SeekOrigin.Current);
                }

                // An absolute seek to the first child chunk, so the header reads above need not
                // end exactly at the header's end.
                BR.BaseStream.Seek(nStartPos + nHeaderLength, SeekOrigin.Begin);
                for (uint nMHODIdx = 0; nMHODIdx < nMHODCount; nMHODIdx++)
                {
                    // Each chunk is read as 8 skipped bytes, its total length, its type and 24
                    // more skipped bytes, so the payload begins 40 bytes into the chunk.
                    BR.BaseStream.Seek(8, SeekOrigin.Current);
                    uint nChunkLength = BR.ReadUInt32();
                    uint nChunkType = BR.ReadUInt32();
                    BR.BaseStream.Seek(24, SeekOrigin.Current);

                    // A length under 40 would wrap the unsigned subtraction (30 - 40 becomes
                    // 4294967286). That and any payload running past the end of the stream raise
                    // InvalidDataException, which reports the chunk's start offset.
                    if (nChunkLength < 40 || nChunkLength - 40 > BR.BaseStream.Length - BR.BaseStream.Position)
                    {
                        throw new InvalidDataException("Invalid mhod length " + nChunkLength + " at nOffset = " + (BR.BaseStream.Position - 40));
                    }
                    byte[] pby = BR.ReadBytes((int)(nChunkLength - 40));
                    // Text is treated as UTF-16 LE with no terminator. An empty payload gives null,
                    // as the setters make of an empty string, so the sort keys fall back.
                    string psz = pby.Length > 0 ? Encoding.Unicode.GetString(pby) : null;
                    // Unmatched types are read and dropped; their payload bytes are still
                    // consumed, so the next chunk stays aligned.
                    switch (nChunkType)
                    {

                        // Podcast author, podcast description and type 0x1a are matched only to be
                        // skipped.
                        case 0x18: // 0x18 (302) - Author of Podcast
                            break;
                        case 0x19: // 0x19 (301) - Description of Podcast
                            break;
                        case 0x1a: // 0x1a (202) - iTunes LPA String
                            break;
                        case 0x01: // 0x01 (100) - Title
                            sTitle = psz;
                            break;
                        case 0x02: // 0x02 (200) - Location
                            sLocation = psz;
                            break;
                        case 0x03: // 0x03 (201) - Album
                            sAlbum = psz;
                            break;
                        case 0x04: // 0x04 (202) - Artist
                            sArtist = psz;
                            break;
                        case 0x05: // 0x05 (207) - Genre
                            sGenre = psz;
                            break;
                        case 0x0C: // 0x0C (209) - Composer
                            sComposer = psz;
                            break;
                        case 0x16: // 0x16 (303) - Album Artist
                            sAlbumArtist = psz;
                            break;
                        case 0x17: // 0x17 (202) - Sorting Artist
                            sSortingArtist = psz;
                            break;
                        case 0x1B: // 0x1B (101) - Sorting Title
                            sSortingTitle = psz;
                            break;
                        case 0x1C: // 0x1C (203) - Sorting Album
                            sSortingAlbum = psz;
                            break;
                        case 0x1D: // 0x1D (304) - Sorting Album Artist
                            sSortingAlbumArtist = psz;
                            break;
                        case 0x1E: // 0x1E (205) - Sorting Composer
                            sSortingComposer = psz;
                            break;
                    }
                }
            }
            else
            {
                // This only logs; the stream is left 4 bytes past the start and every field keeps
                // its prior value.
                Console.WriteLine("Found something other than an mhit at nOffset = " + (BR.BaseStream.Position - 4));
            }
        }

        // --------------------------------------------------------
        // Reads from the Music/Pod/Podcast/Whatever
        // --------------------------------------------------------
        protected void LoadFromFile(BinaryReader BR, Int32 nSource)
        {
            // A file has no header to read, so the header size comes from the database version;
            // Length and BinaryDump use it.
            nHeaderLength = HeaderLengthFromDBVersion(RootDB.iTunesDBVersion);
            // The stream length is cast to uint, so a file of 4 GiB or more keeps only its low 32
            // bits.
            nFileSize = (uint)(BR.BaseStream.Length);

            switch (nSource)
            {
                case ((Int32)Source.FILE_MP3):
                    // Metadata is read first, then stats. A failing stats read is swallowed, so
                    // the track is still built from whatever metadata was set.
                    Utilities.GetMP3MetaData(BR, this);
                    try
                    {
                        Utilities.GetMP3Stats(BR, this);
                    }
                    catch
                    {
                        // Need to watch out for more strange behaviour.
                    }
                    // Assigned after the helper calls, so this value wins over any media type set
                    // during them.
                    nMediaType = 0x01;
                    break;
                case ((Int32)Source.FILE_M4A):
                    Utilities.GetM4AMetaData(BR, this);
                    try
                    {
                        Utilities.GetM4AStats(BR, this);
                    }
                    catch
                    {
                        // Need to watch out for more strange behaviour.
                    }
                    break;
                // WAV and AAC files get no metadata or stats here, only the file size and a media
                // type.
                case ((Int32)Source.FILE_WAV):
                    nMediaType = 0x01;
                    break;
                case ((Int32)Source.FILE_AAC):
                    nMediaType = 0x02;
                    break;
            }

        }

        // --------------------------------------------------------
        // Header length depends on the database version.
        // --------------------------------------------------------
        private static UInt32 HeaderLengthFromDBVersion(uint iTunesDBVersion)
        {
            // Maps version ranges to header byte counts. Version 0 gives 0 and anything below 0x0C
            // gives 0x9C (156); 0x13 falls in [0x12, 0x14) and gives 0x148 (328); 0x23 and above
            // give 0x248 (584).
            if (iTunesDBVersion == 0) { return 0; }
            if (iTunesDBVersion < 0x0C) { return 0x9C; }
            if (iTunesDBVersion < 0x12) { return 0xF4; }
            if (iTunesDBVersion < 0x14) { return 0x148; }
            if (iTunesDBVersion < 0x1B) { return 0x184; }
            if (iTunesDBVersion < 0x20) { return 0x1B4; }
            if (iTunesDBVersion < 0x23) { return 0x208; }
            return 0x248;
        }

        // --------------------------------------------------------
        // First character of the sort string for the given field.
        // --------------------------------------------------------
        public char GetFirstSortChar(uint nSortBy)
        {
            // Picks the sort key for the field code and returns its first character; codes not
            // listed return '\0'. Indexing [0] needs a non-empty key: the setters and the loader
            // store empty text as null, and a missing field falls back to
            // Constants.UNKNOWN_SORT_STRING.
            switch (nSortBy)
            {
                case 0x03:  // Title
                case 0x1D:
                case 0x1E:
                case 0x1F:
                    return sSSTitle[0];
                case 0x04:  // Album
                    return sSSAlbum[0];
                case 0x05:  // Artist
                case 0x24:  // Podcast Show
                    return sSSArtist[0];
                case 0x07:  // Genre
                    return sSSGenre[0];
                case 0x12:  // Composer
                    return sSSComposer[0];
                case 0x23:  // Album Artist
                    return sSSAlbumArtist[0];
            }
            return '\0';
        }

        /// <summary>
        /// Sort key: the sorting title, else the title, else Constants.UNKNOWN_SORT_STRING. The
        /// artist, album, album-artist and composer keys below follow the same order for their own
        /// fields.
        /// </summary>
        public String sSSTitle
        {
            get
            {
                if (sSortingTitle != null)
                {
                    return sSortingTitle;
                }
                else if (sTitle != null)
                {
                    return sTitle;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
        public String sSSArtist
        {
            get
            {
                if (sSortingArtist != null)
                {
                    return sSortingArtist;
                }
                else if (sArtist != null)
                {
                    return sArtist;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
        public String sSSAlbum
        {
            get
            {
                if (sSortingAlbum != null)
                {
                    return sSortingAlbum;
                }
                else if (sAlbum != null)
                {
                    return sAlbum;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
        public String sSSAlbumArtist
        {
            get
            {
                if (sSortingAlbumArtist != null)
                {
                    return sSortingAlbumArtist;
                }
                else if (sAlbumArtist != null)
                {
                    return sAlbumArtist;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
        /// <summary>
        /// Genre has no separate sorting field, so only the plain genre or the placeholder is used.
        /// </summary>
        public String sSSGenre
        {
            get
            {
                if (sGenre != null)
                {
                    return sGenre;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
        public String sSSComposer
        {
            get
            {
                if (sSortingComposer != null)
                {
                    return sSortingComposer;
                }
                else if (sComposer != null)
                {
                    return sComposer;
                }
                else
                {
                    return Constants.UNKNOWN_SORT_STRING;
                }
            }
        }
    }
}
