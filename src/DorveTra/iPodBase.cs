using System;
using System.IO;

namespace dorvetra
{
    /// <summary>
    /// Base of every chunk of the iTunesDB: it is read from a binary stream, knows its total
    /// length and writes itself back.
    /// </summary>
    internal abstract class iPodBase
    {
        #region Variables
        protected uint nHeaderLength; // Header length as read, or as set for a new chunk
        protected uint nOrigLength; // Total length as read from disk; zero when reading failed
        protected iPodDatabase RootDB; // Owner database
        #endregion
        #region Accessors

        /// <summary>
        /// Gets the total length read from disk. Zero tells the caller that the chunk could not be
        /// read.
        /// </summary>
        public uint OrigLength
        {
            get
            {
                return nOrigLength;
            }
        }

        /// <summary>
        /// Gets the total length of the chunk as <see cref="BinaryDump">BinaryDump</see> writes it.
        /// </summary>
        public abstract uint Length
        {
            get;
        }
        #endregion
        #region Infrastructure

        /// <summary>
        /// Dumps chunk data to a binary stream.
        /// </summary>
        /// <param name="BW">The target stream to dump chunk data to.</param>
        public abstract void BinaryDump(BinaryWriter BW);

        /// <summary>
        /// Parses chunk data from a binary stream.
        /// </summary>
        /// <param name="BR">The source stream</param>
        protected abstract void LoadFromBuffer(BinaryReader BR);
        #endregion
    }
}
