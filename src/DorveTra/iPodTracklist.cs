using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace dorvetra
{
    /// <summary>
    /// Represents the Tracks list.
    /// </summary>
    internal class iPodTracklist : iPodBase
    {
        #region Variables
        internal List<iPodTrackItem> Items;
        #endregion
        #region Basic methods

        /// <summary>
        /// Creates a new <see cref="iPodTracklist">iPodTracklist</see> item from a binary stream.
        /// Inherits from <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="BR">The source binary stream.</param>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodTracklist(BinaryReader BR, iPodDatabase DB)
        {
            Items = new List<iPodTrackItem>();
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
        { get {
                uint nLength = nHeaderLength; // Header length
                foreach (iPodTrackItem item in Items)
                {
                    // Tracks with no Location are not written; see BinaryDump.
                    nLength += String.IsNullOrEmpty(item.Location) ? 0 : item.Length;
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
            List<iPodTrackItem> IDSortedTracks;
            // The header is the track count, then zero bytes up to nHeaderLength.
            BW.Write(Constants.MHLT); // mhlt
            BW.Write(nHeaderLength);
            BW.Write(Items.FindAll(Track => !String.IsNullOrEmpty(Track.Location)).Count); // Number of tracks
            BW.Write(new byte[nHeaderLength - 12]);
            IDSortedTracks =
                new List<iPodTrackItem>(Items);
            // Tracks are written in ID order, the same order the master playlist indexes.
            IDSortedTracks.Sort(new Utilities.IDSortCompare());
            foreach (iPodTrackItem Track in IDSortedTracks)
            {
                // Tracks with no Location are skipped here, as in Length and the count above.
                if (!String.IsNullOrEmpty(Track.Location))
                {
                    Track.BinaryDump(BW);
                }
            }
        }

        /// <summary>
        /// Parses chunk data from a binary stream.
        /// Overrides <see cref="iPodBase.LoadFromBuffer">LoadFromBuffer</see>.
        /// </summary>
        /// <param name="BR">The source stream</param>
        protected override void LoadFromBuffer(BinaryReader BR)
        {
            uint i, nCounter;
            long nStartPos;

            // Keeps the start position, so that nOrigLength is the number of bytes consumed.
            nStartPos = BR.BaseStream.Position;

            if (BR.ReadUInt32() != Constants.MHLT) // mhlt
            {
                Console.WriteLine("Found something other than an mhlt at nOffset = " +
                    (BR.BaseStream.Position - 4));
                return;
            }

            nHeaderLength = BR.ReadUInt32();
            nCounter = BR.ReadUInt32(); // Number of tracks

            // 12 header bytes have been read.
            BR.BaseStream.Seek((int)(nHeaderLength - 12), SeekOrigin.Current);
            for (i = 0; i < nCounter; i++)
            {
                // Create the track item.
                iPodTrackItem NewTrackItem =
                    new iPodTrackItem(BR, RootDB, 0);
                // Failed track creation
                if (NewTrackItem.OrigLength == 0)
                {
                    Console.WriteLine("Failed fetching track item at offset " + BR.BaseStream.Position);
                    break;
                }

                Items.Add(NewTrackItem); // Add it to the view
            }

            // Set on every path except a bad magic, which leaves it zero so the caller sees a
            // failure.
            nOrigLength = (uint)(BR.BaseStream.Position - nStartPos);            
        }
        #endregion
    }
}
