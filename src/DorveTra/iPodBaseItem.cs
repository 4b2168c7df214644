using System;
using System.IO;
using System.Text;

namespace dorvetra
{
    /// <summary>
    /// Base of the records that carry string children (tracks, playlists, albums).
    /// Inherits from <see cref="iPodBase">iPodBase</see>.
    /// </summary>
    internal abstract class iPodBaseItem : iPodBase
    {
        #region Infrastructure

        /// <summary>
        /// Dumps a string mhod: a 40-byte header followed by the string in UTF-16LE with no
        /// terminator, 40 + 2n bytes in all, as the loaders read it back.
        /// </summary>
        /// <param name="BW">The target stream</param>
        /// <param name="nType">The mhod type, such as 1 for a title</param>
        /// <param name="sValue">The string to write</param>
        public static void DumpStringMHOD(BinaryWriter BW, uint nType, string sValue)
        {
            byte[] byString = Encoding.Unicode.GetBytes(sValue);
            BW.Write(Constants.MHOD); // mhod
            BW.Write((uint)24); // Header length
            BW.Write((uint)(40 + byString.Length)); // Total length
            BW.Write(nType);
            BW.Write(new byte[8]);
            BW.Write((uint)1); // Position
            BW.Write((uint)byString.Length);
            BW.Write(new byte[8]);
            BW.Write(byString);
        }
        #endregion
    }
}
