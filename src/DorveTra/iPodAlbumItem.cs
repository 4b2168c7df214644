/*
 * Holds one album record (an mhia block) with up to three text fields, and converts it to and from
 * its binary form. LoadFromBuffer reads the fixed header, skips to its end, then reads each child
 * string chunk and keeps types 200, 201 and 202. BinaryDump writes the header followed by chunks
 * of those same types, so a dumped album loads back with the same strings. Length and the chunk
 * count written into the header both depend on which strings are non-null, so the three must stay
 * in step.
 */
using System;
using System.Text;
using System.IO;

namespace dorvetra
{
    class iPodAlbumItem : iPodBaseItem
    {
        private UInt32 nAlbumID;
        /// <summary>
        /// The constructor shown never sets this, so a constructed album writes eight zero bytes
        /// here; LoadFromBuffer fills it from disk.
        /// </summary>
        private UInt64 nTimestamp;

        private string sAlbumTitle;
        private string sAlbumArtist;
        private string sSortingAlbumArtist;

        public iPodAlbumItem(string sTitle, string sArtist, string sSortingArtist, uint nID)
        {
            // 0x58 header bytes; BinaryDump fills the first 29 and leaves the rest zero.
            nHeaderLength = 0x58;
            sAlbumTitle = sTitle;
            sAlbumArtist = sArtist;
            sSortingAlbumArtist = sSortingArtist;
            nAlbumID = nID;
        }

        public override UInt32 Length
        {
            get
            {
                UInt32 nTotal = nHeaderLength;
                // Each non-null string adds a 40-byte chunk header plus two bytes per UTF-16 unit.
                // A title "Help" with no other strings gives 88 + 40 + 8 = 136.
                if (sAlbumTitle != null) { nTotal = nTotal + (UInt32)(40 + sAlbumTitle.Length * 2); }
                if (sAlbumArtist != null) { nTotal = nTotal + (UInt32)(40 + sAlbumArtist.Length * 2); }
                if (sSortingAlbumArtist != null) { nTotal = nTotal + (UInt32)(40 + sSortingAlbumArtist.Length * 2); }
                return nTotal;
            }
        }

        public override void BinaryDump(BinaryWriter BW)
        {
            // The header is zero-filled first and then rewound, so every byte skipped with Seek
            // below stays zero.
            BW.Write(new byte[nHeaderLength]);
            BW.Seek(-((Int32)nHeaderLength), SeekOrigin.Current);
            BW.Write(Constants.MHIA);
            BW.Write(nHeaderLength);       
            BW.Write(Length);         
            // The sum is an int, so it is written as four bytes; it equals the number of chunks
            // dumped below.
            BW.Write(((sAlbumTitle == null) ? 0 : 1) +
                     ((sAlbumArtist == null) ? 0 : 1) +
                     ((sSortingAlbumArtist == null) ? 0 : 1));
            BW.Write(nAlbumID);
            BW.Write(nTimestamp);
            BW.Write((byte)2);
            // 29 bytes are written so far (4+4+4+4+4+8+1); with a 0x58 header this skips 59 bytes
            // to the header's end.
            BW.Seek((Int32)nHeaderLength - 0x1d, SeekOrigin.Current);
            if (sAlbumTitle != null) { DumpStringMHOD(BW, 200, sAlbumTitle); }
            if (sAlbumArtist != null) { DumpStringMHOD(BW, 201, sAlbumArtist); }
            if (sSortingAlbumArtist != null) { DumpStringMHOD(BW, 202, sSortingAlbumArtist); }
        }

        protected override void LoadFromBuffer(BinaryReader BR)
        {
            if (BR.ReadUInt32() == Constants.MHIA)
            {
                nHeaderLength = BR.ReadUInt32();
                nOrigLength = BR.ReadUInt32();
                uint nMHODCount = BR.ReadUInt32();
                nAlbumID = BR.ReadUInt32();
                nTimestamp = BR.ReadUInt64();
                // 28 bytes are read so far; the rest of the header is skipped using the header
                // length read from the block, not 0x58.
                BR.BaseStream.Seek(nHeaderLength-0x1c, SeekOrigin.Current);

                for (uint nMHODIdx = 0; nMHODIdx < nMHODCount; nMHODIdx++)
                {
                    // The first 8 bytes of each chunk are skipped, then its total length and type
                    // are read; after the further 24-byte skip, the payload starts 40 bytes into
                    // the chunk.
                    BR.BaseStream.Seek(8, SeekOrigin.Current);
                    uint nChunkLength = BR.ReadUInt32();
                    uint nChunkType = BR.ReadUInt32();
                    BR.BaseStream.Seek(24, SeekOrigin.Current);
                    
                    // A length below 40 would wrap the unsigned subtraction (30 - 40 becomes
                    // 4294967286), so it and any payload running past the end of the stream both
                    // raise.
                    if (nChunkLength < 40 || nChunkLength - 40 > BR.BaseStream.Length - BR.BaseStream.Position)
                    {
                        throw new InvalidDataException("Invalid mhod length " + nChunkLength + " at nOffset = " + (BR.BaseStream.Position - 40));
                    }
                    byte[] pby = BR.ReadBytes((int)(nChunkLength - 40));
                    // The payload is read as UTF-16 LE with no terminator; types other than 200 to
                    // 202 are read and dropped.
                    string psz = System.Text.Encoding.Unicode.GetString(pby);

                    switch (nChunkType)
                    {
                        case 0xc8://200
                            sAlbumTitle = psz;
                            break;

                        case 0xc9: //201
                            sAlbumArtist = psz;
                            break;

                        case 0xca: //202
                            sSortingAlbumArtist = psz;
                            break;
                    }
                }
            }
            else
            {
                // This only logs; the stream is left 4 bytes past the start and the fields keep
                // their prior values.
                Console.WriteLine("Found something other than an mhia at nOffset = " + (BR.BaseStream.Position - 4));
            }
        }

        public string AlbumTitle
        {
            get { return sAlbumTitle; }
        }
        public string AlbumArtist
        {
            get { return sAlbumArtist; }
        }
        public string SortingAlbumArtist
        {
            get { return sSortingAlbumArtist; }
        }
        /// <summary>
        /// Sort key: the sorting album artist, else the album artist, else the placeholder from
        /// Constants.
        /// </summary>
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
    }
}
