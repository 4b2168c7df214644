using System;
using System.Collections;

namespace dorvetra
{
    /// <summary>
    /// Makes album records with the same title, artist and sorting artist one key of a
    /// Hashtable, whatever their album ID.
    /// </summary>
    internal class AlbumDataComparer : IEqualityComparer
    {
        #region Infrastructure

        /// <summary>
        /// Two album records are equal when their three strings are, nulls included.
        /// </summary>
        public new bool Equals(object A, object B)
        {
            iPodAlbumItem AlbumA = (iPodAlbumItem)A;
            iPodAlbumItem AlbumB = (iPodAlbumItem)B;
            return AlbumA.AlbumTitle == AlbumB.AlbumTitle &&
                AlbumA.AlbumArtist == AlbumB.AlbumArtist &&
                AlbumA.SortingAlbumArtist == AlbumB.SortingAlbumArtist;
        }

        /// <summary>
        /// Hashes the same three strings that <see cref="Equals">Equals</see> compares.
        /// </summary>
        public int GetHashCode(object Obj)
        {
            iPodAlbumItem Album = (iPodAlbumItem)Obj;
            return (Album.AlbumTitle ?? "").GetHashCode() ^
                ((Album.AlbumArtist ?? "").GetHashCode() * 31) ^
                ((Album.SortingAlbumArtist ?? "").GetHashCode() * 961);
        }
        #endregion
    }
}
