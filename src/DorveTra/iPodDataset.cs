using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace dorvetra
{
    /// <summary>
    /// Represents a master dataset.
    /// </summary>
    internal class iPodDataset : iPodBase
    {
        #region Variables
        /// <summary>
        /// 1 tracks, 2 playlists, 4 albums, 6 a second track list; any other type is kept as read.
        /// </summary>
        private uint nType; // nType of dataset
        internal iPodBase List; // The track, playlist or album list
        private byte[] byBody = new byte[0]; // Body of a dataset of any other type, as read
        #endregion
        #region Basic methods

        /// <summary>
        /// Creates a new <see cref="iPodDataset">iPodDataset</see> item from a binary 
        /// stream.
        /// Inherits from <see cref="iPodBase">iPodBase</see>.
        /// </summary>
        /// <param name="BR">The source binary stream.</param>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodDataset(BinaryReader BR, iPodDatabase DB)
        {
            List = null;
            RootDB = DB;
            LoadFromBuffer(BR);
        }
        #endregion
        #region Accessors

        /// <summary>
        /// Gets the total length of the chunk.
        /// Overrides <see cref="iPodBase.Length">Length</see>.
        /// </summary>
        public override uint Length
    {
        get {
                if (List != null)
                {
                    return nHeaderLength + List.Length;
                }
                else
                {
                    return nHeaderLength + (uint)byBody.Length;
                }
            }
        }

        // Type
        public uint Type
        {
            get
            {
                return nType;
            }
        }
        #endregion
        #region Infrastructure

        /// <summary>
        /// Dumps chunk data to a binary stream.
        /// Overrides <see cref="iPodBase.BinaryDump">BinaryDump</see>.
        /// </summary>
        /// <param name="BW">The target stream to dump chunk data to.</param>
        public override void BinaryDump(BinaryWriter BW)
        {
            BW.Write(Constants.MHSD); // mhsd
            BW.Write(nHeaderLength);
            BW.Write(Length);
            BW.Write(nType); // nType (1 for track, 2 for playlist)
            BW.Write(new byte[nHeaderLength - 16]);
            if (List != null)
            {
                List.BinaryDump(BW);
            }
            else
            {
                BW.Write(byBody);
            }
        }

        /// <summary>
        /// Parses chunk data from a binary stream.
        /// Overrides <see cref="iPodBase.LoadFromBuffer">LoadFromBuffer</see>.
        /// </summary>
        /// <param name="BR">The source stream</param>
        protected override void LoadFromBuffer(BinaryReader BR)
        {
            if (BR.ReadUInt32() != Constants.MHSD) // mhsd
            {
                Console.WriteLine("Found something other than an mhsd at nOffset = " +
                    (BR.BaseStream.Position - 4));
                return;
            }
            nHeaderLength = BR.ReadUInt32();
            nOrigLength = BR.ReadUInt32();
            nType = BR.ReadUInt32(); //nType variable
            // 16 header bytes have been read.
            BR.BaseStream.Seek(nHeaderLength - 16, SeekOrigin.Current);

            switch (nType)
            {
                case 1: // Track item
                    List = new iPodTracklist(BR, RootDB);
                    break;
                case 2:
                    List = new iPodPlaylistList(BR, RootDB);
                    break;
                case 4:
                    List = new iPodAlbumList(BR, RootDB);
                    break;
                // Parsed as a track list, which is written back with the same layout.
                case 6: // Follows same pattern as 1.
                    List = new iPodTracklist(BR, RootDB);
                    break;
                default:
                    // Other datasets are kept whole, to be written back as they were read.
                    byBody = BR.ReadBytes((int)(nOrigLength - nHeaderLength));
                    break;
            }
        }
        #endregion
    }
}
