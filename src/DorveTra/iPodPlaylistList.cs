using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace dorvetra
{
    /// <summary>
    /// Represents the Playlists list.
    /// </summary>
    internal class iPodPlaylistList : iPodBase
    {
        #region Variables
        internal List<iPodPlaylist> Items;
        #endregion
        #region Basic methods

        /// <summary>
        /// Creates a new <see cref="iPodPlaylistList">iPodPlaylistList</see> item from a binary 
        /// stream.
        /// Inherits from <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="BR">The source binary stream.</param>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodPlaylistList(BinaryReader BR, iPodDatabase DB)
        {
            Items = new List<iPodPlaylist>();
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
                uint nLength = nHeaderLength;
                foreach (iPodPlaylist Item in Items)
                {
                    nLength += Item.Length;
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
            BW.Write(Constants.MHLP); //mhlp
            BW.Write(nHeaderLength);
            BW.Write(Items.Count);
            BW.Write(new byte[nHeaderLength - 12]);
            foreach (iPodPlaylist Item in Items)
            {
                Item.BinaryDump(BW);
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
            uint i, nCounter;

            // Start offset, kept so the byte count can be computed.
            nStartPos = BR.BaseStream.Position;

            if (BR.ReadUInt32() != Constants.MHLP) //mhlp
            {
                Console.WriteLine("Found something other than an mhlp at nOffset = " +
                    (BR.BaseStream.Position - 4));
                return;
            }

            nHeaderLength = BR.ReadUInt32();
            nCounter = BR.ReadUInt32(); // Number of playlists

            // 12 header bytes have been read.
            BR.BaseStream.Seek(nHeaderLength - 12, SeekOrigin.Current);
            for (i = 0; i < nCounter; i++)
            {
                // Create the playlist item.
                iPodPlaylist NewPlayListItem =
                    new iPodPlaylist(BR, RootDB);
                // Failed playlist creation
                if (NewPlayListItem.OrigLength == 0)
                {
                    Console.WriteLine("Failed fetching playlist at offset " + BR.BaseStream.Position);
                    break;
                }

                Items.Add(NewPlayListItem); // Add it to the view
            }

            // Zero only when the magic check failed.
            nOrigLength = (uint)(BR.BaseStream.Position - nStartPos);
        }
        #endregion
    }
}
