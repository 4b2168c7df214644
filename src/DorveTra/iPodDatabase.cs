using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace dorvetra
{
    /// <summary>
    /// Represents an iPod's music library: its iTunesDB (mhbd) with the datasets under it, and
    /// the album art of its ArtworkDB.
    /// </summary>
    internal class iPodDatabase
    {
        #region Variables
        private string sDriveLetter; // Drive, or the folder that stands for it
        private string sControlFolder; // Control folder under the drive, e.g. \iPod_Control
        private byte[] byHeader; // mhbd header as read
        private List<iPodDataset> Datasets; // mhsd children in file order
        private iPodArtworkDB ArtworkDB;
        private Random Rand = new Random();
        public List<iPodTrackItem> Tracks; // The type-1 dataset's track list
        public List<iPodPlaylist> Playlists; // The type-2 dataset's playlist list
        public List<Bitmap> AlbumArt; // Each distinct image once
        public int ArtDimension; // Width and height of the art the iPod holds
        #endregion
        #region Basic methods

        /// <summary>
        /// Opens the iTunesDB of the iPod at the given drive: the mhbd header, then each mhsd in
        /// file order, then the ArtworkDB.
        /// </summary>
        /// <param name="sDrive">The drive, or the folder that stands for it.</param>
        public iPodDatabase(string sDrive)
        {
            sDriveLetter = sDrive;
            // iPods keep iPod_Control; other devices iTunes_Control at the root or under
            // var\mobile\Media.
            foreach (string sFolder in new string[] { "\\iPod_Control", "\\iTunes_Control",
                "\\var\\mobile\\Media\\iTunes_Control" })
            {
                if (Directory.Exists(sDriveLetter + sFolder))
                {
                    sControlFolder = sFolder;
                    break;
                }
            }
            Datasets = new List<iPodDataset>();
            AlbumArt = new List<Bitmap>();

            using (BinaryReader BR = new BinaryReader(File.OpenRead(DBFile)))
            {
                if (BR.ReadUInt32() != Constants.MHBD)
                {
                    throw new InvalidDataException("Found something other than an mhbd in " + DBFile);
                }
                byHeader = new byte[BR.ReadUInt32()];
                BR.BaseStream.Seek(0, SeekOrigin.Begin);
                BR.Read(byHeader, 0, byHeader.Length);

                uint nCount = BitConverter.ToUInt32(byHeader, 20); // Number of mhsd
                for (uint i = 0; i < nCount; i++)
                {
                    iPodDataset Dataset = new iPodDataset(BR, this);
                    Datasets.Add(Dataset);
                    // Playlists resolve their items against Tracks, which the track list comes
                    // before.
                    if (Dataset.Type == 1)
                    {
                        Tracks = ((iPodTracklist)Dataset.List).Items;
                    }
                    else if (Dataset.Type == 2)
                    {
                        Playlists = ((iPodPlaylistList)Dataset.List).Items;
                    }
                }
            }

            ArtworkDB = new iPodArtworkDB(this);
        }
        #endregion
        #region Accessors

        /// <summary>
        /// Gets the database version from the mhbd header.
        /// </summary>
        public uint iTunesDBVersion
        {
            get
            {
                return BitConverter.ToUInt32(byHeader, 16);
            }
        }

        /// <summary>
        /// Gets the control folder's full path.
        /// </summary>
        public string ControlPath
        {
            get
            {
                return sDriveLetter + sControlFolder;
            }
        }

        /// <summary>
        /// Gets whether the control folder holds an Artwork folder.
        /// </summary>
        public bool HasArtwork
        {
            get
            {
                return Directory.Exists(ControlPath + "\\Artwork");
            }
        }

        private string DBFile
        {
            get
            {
                return ControlPath + "\\iTunes\\iTunesDB";
            }
        }
        #endregion
        #region IDs

        /// <summary>
        /// Returns a TrackID16 above every one in the library.
        /// </summary>
        public uint GetNewTrackID16()
        {
            uint nMax = 0;
            foreach (iPodTrackItem Track in Tracks)
            {
                nMax = Math.Max(nMax, Track.TrackID16);
            }
            return nMax + 1;
        }

        /// <summary>
        /// Returns a database ID that no track of the library holds.
        /// </summary>
        public ulong GetNewTrackDBID()
        {
            return GetNewID(nID => Tracks.Exists(Track => Track.TrackDBID == nID));
        }

        /// <summary>
        /// Returns a playlist ID that no playlist of the library holds.
        /// </summary>
        public ulong GetNewPlaylistID()
        {
            return GetNewID(nID => Playlists.Exists(Playlist => Playlist.PlaylistID == nID));
        }

        /// <summary>
        /// Returns a random non-zero 64-bit ID that is not in use.
        /// </summary>
        private ulong GetNewID(Predicate<ulong> InUse)
        {
            ulong nID;
            do
            {
                nID = ((ulong)(uint)Rand.Next() << 32) | (uint)Rand.Next();
            } while (nID == 0 || InUse(nID));
            return nID;
        }
        #endregion
        #region Library changes

        /// <summary>
        /// Copies a track's file (CopyFromFilename) into one of the Music\Fnn folders under a new
        /// unique name, sets its Location and adds it to the library.
        /// </summary>
        /// <param name="Track">A track made with the copy constructor.</param>
        public void AddTrack(iPodTrackItem Track)
        {
            string[] sFolders = Directory.GetDirectories(ControlPath + "\\Music");
            string sFolder = Path.GetFileName(sFolders[Rand.Next(sFolders.Length)]);
            string sLocation;
            do
            {
                char[] cName = new char[4];
                for (int i = 0; i < cName.Length; i++)
                {
                    cName[i] = (char)('A' + Rand.Next(26));
                }
                sLocation = sControlFolder + "\\Music\\" + sFolder + "\\" + new string(cName) +
                    Path.GetExtension(Track.CopyFromFilename).ToLower();
            } while (File.Exists(sDriveLetter + sLocation));

            File.Copy(Track.CopyFromFilename, sDriveLetter + sLocation);
            Track.Location = sLocation;
            Tracks.Add(Track);
        }

        /// <summary>
        /// Takes a track out of the library and every playlist, and deletes its file.
        /// </summary>
        public void RemoveTrack(iPodTrackItem Track)
        {
            Tracks.Remove(Track);
            foreach (iPodPlaylist Playlist in Playlists)
            {
                Playlist.RemoveReferencesTo(Track);
            }
            File.Delete(sDriveLetter + Track.Location);
        }

        /// <summary>
        /// Writes the library back: the ArtworkDB first, since it sets each track's
        /// ArtworkItemID, then the iTunesDB, its header as read with the total length and the
        /// child count renewed.
        /// </summary>
        public void Save()
        {
            if (HasArtwork)
            {
                ArtworkDB.Save();
            }

            uint nTotal = (uint)byHeader.Length;
            foreach (iPodDataset Dataset in Datasets)
            {
                nTotal += Dataset.Length;
            }
            BitConverter.GetBytes(nTotal).CopyTo(byHeader, 8);
            BitConverter.GetBytes((uint)Datasets.Count).CopyTo(byHeader, 20);

            using (FileStream FS = new FileStream(DBFile, FileMode.Create))
            {
                // A plain writer: the jump tables write their letters as one byte each.
                BinaryWriter BW = new BinaryWriter(FS);
                BW.Write(byHeader);
                foreach (iPodDataset Dataset in Datasets)
                {
                    Dataset.BinaryDump(BW);
                }
                BW.Flush();
                // Some chunks end on a Seek past their last written byte.
                FS.SetLength(nTotal);
            }
        }
        #endregion
    }
}
