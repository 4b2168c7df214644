using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace dorvetra
{
    /// <summary>
    /// Represents the ArtworkDB beside the iTunesDB: an mhfd holding an image list (mhii, one per
    /// track with art), an empty album list and a file list (mhif), with the images themselves
    /// in .ithmb files as RGB565.
    /// </summary>
    internal class iPodArtworkDB
    {
        #region Variables
        private iPodDatabase RootDB;
        private uint nFormatID; // Format of the images the iPod holds, e.g. 1028 for 100 x 100; 0 until known
        #endregion
        #region Basic methods

        /// <summary>
        /// Reads the ArtworkDB, if there is one yet: each distinct image becomes one Bitmap in
        /// the database's AlbumArt, and each track that an mhii names gets that Bitmap.
        /// </summary>
        /// <param name="DB">Reference to the owner <see cref="iPodDatabase">database</see>.</param>
        public iPodArtworkDB(iPodDatabase DB)
        {
            RootDB = DB;
            if (File.Exists(ArtworkFolder + "\\ArtworkDB"))
            {
                LoadFromFile();
            }
            // With no image read, the iPod's art is 100 x 100 (format 1028).
            if (nFormatID == 0)
            {
                nFormatID = 1028;
                RootDB.ArtDimension = 100;
            }
        }
        #endregion
        #region Accessors

        private string ArtworkFolder
        {
            get
            {
                return RootDB.ControlPath + "\\Artwork";
            }
        }
        #endregion
        #region Infrastructure

        /// <summary>
        /// Parses the mhfd and the mhii of the image list in its type-1 mhsd.
        /// </summary>
        private void LoadFromFile()
        {
            // Images already read, by their .ithmb file and offset, so that tracks share them.
            Dictionary<string, Bitmap> Images = new Dictionary<string, Bitmap>();

            using (BinaryReader BR = new BinaryReader(File.OpenRead(ArtworkFolder + "\\ArtworkDB")))
            {
                BR.BaseStream.Seek(4, SeekOrigin.Begin);
                long nPos = BR.ReadUInt32(); // The first mhsd follows the mhfd header.
                BR.BaseStream.Seek(20, SeekOrigin.Begin);
                uint nDatasets = BR.ReadUInt32();
                for (uint i = 0; i < nDatasets; i++)
                {
                    BR.BaseStream.Seek(nPos + 4, SeekOrigin.Begin);
                    uint nHeaderLength = BR.ReadUInt32();
                    uint nTotalLength = BR.ReadUInt32();
                    if (BR.ReadUInt16() == 1) // Image list (mhli: header length, count)
                    {
                        BR.BaseStream.Seek(nPos + nHeaderLength + 4, SeekOrigin.Begin);
                        long nItem = nPos + nHeaderLength + BR.ReadUInt32();
                        uint nItems = BR.ReadUInt32();
                        for (uint j = 0; j < nItems; j++)
                        {
                            nItem += LoadImageItem(BR, nItem, Images);
                        }
                    }
                    nPos += nTotalLength;
                }
            }
            RootDB.AlbumArt.AddRange(Images.Values);
        }

        /// <summary>
        /// Parses one mhii: the track whose TrackDBID it names as song id gets the image of its
        /// first mhni. The first mhni read sets the format; mhnis of other formats are passed
        /// over.
        /// </summary>
        /// <returns>The mhii's total length.</returns>
        private uint LoadImageItem(BinaryReader BR, long nItem, Dictionary<string, Bitmap> Images)
        {
            // mhii: header length, total length, children, image id, song id
            BR.BaseStream.Seek(nItem + 4, SeekOrigin.Begin);
            uint nHeaderLength = BR.ReadUInt32();
            uint nTotalLength = BR.ReadUInt32();
            uint nChildren = BR.ReadUInt32();
            BR.ReadUInt32();
            ulong nSongID = BR.ReadUInt64();

            long nChild = nItem + nHeaderLength;
            for (uint i = 0; i < nChildren; i++)
            {
                BR.BaseStream.Seek(nChild + 4, SeekOrigin.Begin);
                long nMHNI = nChild + BR.ReadUInt32(); // A type-2 mhod holds an mhni.
                uint nChildLength = BR.ReadUInt32();
                if (BR.ReadUInt16() == 2)
                {
                    BR.BaseStream.Seek(nMHNI + 16, SeekOrigin.Begin);
                    uint nFormat = BR.ReadUInt32();
                    if (nFormatID == 0)
                    {
                        nFormatID = nFormat;
                        BR.BaseStream.Seek(nMHNI + 34, SeekOrigin.Begin);
                        RootDB.ArtDimension = BR.ReadUInt16();
                    }
                    if (nFormat == nFormatID)
                    {
                        Bitmap Art = ReadImage(BR, nMHNI, Images);
                        RootDB.Tracks.FindAll(Track => Track.TrackDBID == nSongID).ForEach(Track => Track.AlbumArt = Art);
                        break;
                    }
                }
                nChild += nChildLength;
            }
            return nTotalLength;
        }

        /// <summary>
        /// Reads the image an mhni points at, or hands back the one read before from the same
        /// place.
        /// </summary>
        private Bitmap ReadImage(BinaryReader BR, long nMHNI, Dictionary<string, Bitmap> Images)
        {
            BR.BaseStream.Seek(nMHNI + 4, SeekOrigin.Begin);
            uint nHeaderLength = BR.ReadUInt32();
            BR.BaseStream.Seek(nMHNI + 20, SeekOrigin.Begin);
            uint nOffset = BR.ReadUInt32();
            uint nSize = BR.ReadUInt32();
            BR.BaseStream.Seek(nMHNI + 32, SeekOrigin.Begin);
            int nHeight = BR.ReadUInt16();
            int nWidth = BR.ReadUInt16();
            // The child mhod holds the file name as UTF-16LE, e.g. ":F1028_1.ithmb".
            BR.BaseStream.Seek(nMHNI + nHeaderLength + 24, SeekOrigin.Begin);
            int nNameLength = (int)BR.ReadUInt32();
            BR.BaseStream.Seek(nMHNI + nHeaderLength + 36, SeekOrigin.Begin);
            string sFile = Encoding.Unicode.GetString(BR.ReadBytes(nNameLength));

            Bitmap Art;
            if (!Images.TryGetValue(sFile + "@" + nOffset, out Art))
            {
                byte[] byImage = new byte[nSize];
                using (FileStream FS = File.OpenRead(ArtworkFolder + sFile.Replace(':', '\\')))
                {
                    FS.Seek(nOffset, SeekOrigin.Begin);
                    FS.Read(byImage, 0, byImage.Length);
                }
                int[] nPixels = new int[nWidth * nHeight];
                for (int i = 0; i < nPixels.Length; i++)
                {
                    int nRGB565 = BitConverter.ToUInt16(byImage, 2 * i);
                    int nRed = nRGB565 >> 11, nGreen = (nRGB565 >> 5) & 0x3F, nBlue = nRGB565 & 0x1F;
                    nPixels[i] = Color.FromArgb((nRed << 3) | (nRed >> 2), (nGreen << 2) | (nGreen >> 4),
                        (nBlue << 3) | (nBlue >> 2)).ToArgb();
                }
                Art = new Bitmap(nWidth, nHeight, PixelFormat.Format32bppArgb);
                BitmapData Data = Art.LockBits(new Rectangle(0, 0, nWidth, nHeight),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(nPixels, 0, Data.Scan0, nPixels.Length);
                Art.UnlockBits(Data);
                Images.Add(sFile + "@" + nOffset, Art);
            }
            return Art;
        }

        /// <summary>
        /// Writes the art of the library's tracks: each distinct Bitmap once into the .ithmb file,
        /// and an mhii for every track with art, under a new image id that the track's
        /// ArtworkItemID takes. Art that no track uses is not written.
        /// </summary>
        public void Save()
        {
            string sFile = ":F" + nFormatID + "_1.ithmb";
            int nDimension = RootDB.ArtDimension;
            uint nImageSize = (uint)(nDimension * nDimension * 2);
            List<Bitmap> Written = new List<Bitmap>(); // In .ithmb order
            List<iPodTrackItem> ArtTracks = RootDB.Tracks.FindAll(Track => Track.AlbumArt != null);
            RootDB.Tracks.ForEach(Track => Track.ArtworkItemID = 0); // No art until an mhii names it

            using (FileStream FS = new FileStream(ArtworkFolder + sFile.Replace(':', '\\'), FileMode.Create))
            {
                foreach (iPodTrackItem Track in ArtTracks)
                {
                    if (!Written.Contains(Track.AlbumArt))
                    {
                        Written.Add(Track.AlbumArt);
                        byte[] byImage = EncodeImage(Track.AlbumArt, nDimension);
                        FS.Write(byImage, 0, byImage.Length);
                    }
                }
            }

            // Lengths: the file name mhod (36 bytes and the name padded to four bytes), the mhni
            // holding it, the mhod holding that, and the mhii.
            byte[] byName = Encoding.Unicode.GetBytes(sFile);
            uint nNameLength = (uint)(36 + ((byName.Length + 3) & ~3));
            uint nMHNILength = 0x4C + nNameLength;
            uint nMHIILength = 0x98 + 0x18 + nMHNILength;
            uint nImageListLength = 0x60 + 0x5C + (uint)ArtTracks.Count * nMHIILength;
            uint nAlbumListLength = 0x60 + 0x5C;
            uint nFileListLength = 0x60 + 0x5C + 0x7C;
            uint nImageID = 100;

            using (BinaryWriter BW = new BinaryWriter(new FileStream(ArtworkFolder + "\\ArtworkDB", FileMode.Create)))
            {
                WriteChunkHeader(BW, Constants.MHFD, 0x84, 0x84 + nImageListLength + nAlbumListLength + nFileListLength);
                BW.Write((uint)0);
                BW.Write((uint)2);
                BW.Write((uint)3); // Number of mhsd
                BW.Write((uint)0);
                BW.Write((uint)(nImageID + ArtTracks.Count)); // Next image id
                BW.Write(new byte[0x84 - 32]);

                WriteDatasetHeader(BW, 1, nImageListLength);
                WriteChunkHeader(BW, Constants.MHLI, 0x5C, (uint)ArtTracks.Count);
                BW.Write(new byte[0x5C - 12]);
                foreach (iPodTrackItem Track in ArtTracks)
                {
                    Track.ArtworkItemID = (int)nImageID;
                    WriteChunkHeader(BW, Constants.MHII, 0x98, nMHIILength);
                    BW.Write((uint)1); // Children
                    BW.Write(nImageID++);
                    BW.Write(Track.TrackDBID); // Song id
                    BW.Write(new byte[20]);
                    BW.Write(nImageSize); // Source image size
                    BW.Write(new byte[0x98 - 52]);

                    WriteChunkHeader(BW, Constants.MHOD, 0x18, 0x18 + nMHNILength);
                    BW.Write((ushort)2); // Type: holds an mhni
                    BW.Write(new byte[0x18 - 14]);

                    WriteChunkHeader(BW, Constants.MHNI, 0x4C, nMHNILength);
                    BW.Write((uint)1); // Children
                    BW.Write(nFormatID);
                    BW.Write((uint)(Written.IndexOf(Track.AlbumArt) * nImageSize)); // Offset in the .ithmb
                    BW.Write(nImageSize);
                    BW.Write((ushort)0); // Vertical padding
                    BW.Write((ushort)0); // Horizontal padding
                    BW.Write((ushort)nDimension); // Height
                    BW.Write((ushort)nDimension); // Width
                    BW.Write(new byte[0x4C - 36]);

                    WriteChunkHeader(BW, Constants.MHOD, 0x18, nNameLength);
                    BW.Write((ushort)3); // Type: file name
                    BW.Write(new byte[0x18 - 14]);
                    BW.Write((uint)byName.Length);
                    BW.Write((uint)2); // UTF-16LE
                    BW.Write((uint)0);
                    BW.Write(byName);
                    BW.Write(new byte[nNameLength - 36 - byName.Length]);
                }

                WriteDatasetHeader(BW, 2, nAlbumListLength);
                WriteChunkHeader(BW, Constants.MHLA, 0x5C, 0);
                BW.Write(new byte[0x5C - 12]);

                WriteDatasetHeader(BW, 3, nFileListLength);
                WriteChunkHeader(BW, Constants.MHLF, 0x5C, 1);
                BW.Write(new byte[0x5C - 12]);
                WriteChunkHeader(BW, Constants.MHIF, 0x7C, 0x7C);
                BW.Write((uint)0);
                BW.Write(nFormatID);
                BW.Write(nImageSize);
                BW.Write(new byte[0x7C - 24]);
            }
        }

        /// <summary>
        /// Writes a chunk's tag, its header length and the field that follows (a total length or
        /// a count).
        /// </summary>
        private static void WriteChunkHeader(BinaryWriter BW, uint nTag, uint nHeaderLength, uint nThird)
        {
            BW.Write(nTag);
            BW.Write(nHeaderLength);
            BW.Write(nThird);
        }

        /// <summary>
        /// Writes a 0x60-byte mhsd header with its index.
        /// </summary>
        private static void WriteDatasetHeader(BinaryWriter BW, ushort nIndex, uint nTotalLength)
        {
            WriteChunkHeader(BW, Constants.MHSD, 0x60, nTotalLength);
            BW.Write(nIndex);
            BW.Write(new byte[0x60 - 14]);
        }

        /// <summary>
        /// Reduces an image to RGB565, 16 bits little-endian a pixel, row by row.
        /// </summary>
        private static byte[] EncodeImage(Bitmap Art, int nDimension)
        {
            int[] nPixels = new int[nDimension * nDimension];
            BitmapData Data = Art.LockBits(new Rectangle(0, 0, nDimension, nDimension),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(Data.Scan0, nPixels, 0, nPixels.Length);
            Art.UnlockBits(Data);

            byte[] byImage = new byte[nPixels.Length * 2];
            for (int i = 0; i < nPixels.Length; i++)
            {
                Color C = Color.FromArgb(nPixels[i]);
                int nRGB565 = ((C.R >> 3) << 11) | ((C.G >> 2) << 5) | (C.B >> 3);
                byImage[2 * i] = (byte)nRGB565;
                byImage[2 * i + 1] = (byte)(nRGB565 >> 8);
            }
            return byImage;
        }
        #endregion
    }
}
