/*
 * Checks iPodDatabase on blank iPods laid out by the fixture: opening, adding files with their
 * tags and stream stats, deleting, making playlists, and saving so that a reopened library
 * matches. Several tests then read or patch the saved iTunesDB bytes directly. They check chunk
 * lengths with CheckLengths, headers longer than the writer's own, unknown datasets kept as read,
 * and the master playlist's sorted index and jump table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using dorvetra;
using Xunit;

public class LibraryTests
{
	[Fact]
	public void OpensABlankIPod()
	{
		iPodDatabase DB = new iPodDatabase(Fixture.MakeIPod());

		// These values come from the blank layout that stubs/make-ipod writes.
		Assert.Equal(0x19u, DB.iTunesDBVersion);
		Assert.Empty(DB.Tracks);
		iPodPlaylist Master = Assert.Single(DB.Playlists);
		Assert.True(Master.Master);
		Assert.Equal("iPod", Master.TitleString);
		Assert.True(DB.HasArtwork);
		Assert.Equal(100, DB.ArtDimension);
	}

	[Fact]
	public void AddsFilesWithTheirTagsAndStats()
	{
		string sDrive = Fixture.MakeIPod();
		// The window is never shown; OpenIPod and AddFiles run as they do after the search and
		// from the Add button.
		MainForm Main = new MainForm();
		Main.OpenIPod(sDrive);
		// Each Add dialog is answered with its Add button.
		using (Fixture.AnswerDialogs(F => ((Form)F).AcceptButton.PerformClick()))
			Main.AddFiles(new string[] { Fixture.Data("song.mp3"), Fixture.Data("song.m4a") });
		// Nothing reaches the iTunesDB until Save, so the tracks are read back through a fresh
		// database.
		Main.iPodDB.Save();

		List<iPodTrackItem> Tracks = new iPodDatabase(sDrive).Tracks;
		Assert.Equal(2, Tracks.Count);
		iPodTrackItem MP3 = Tracks.Find(T => T.Title == "First Song");
		Assert.Equal("Some Artist", MP3.Artist);
		Assert.Equal("Some Album", MP3.Album);
		Assert.Equal("Album Band", MP3.AlbumArtist);
		Assert.Equal("Rock", MP3.Genre);
		Assert.Equal("A Composer", MP3.Composer);
		Assert.Equal("Artist, Some", MP3.SortingArtist);
		Assert.Equal(3, MP3.TrackNum);
		Assert.Equal(1, MP3.DiscNum);
		Assert.Equal(2001, MP3.ReleaseDate.Year);
		// The length is checked within a range around the file's two-odd seconds.
		Assert.InRange(MP3.Length_ms, 1900u, 2200u);
		Assert.InRange(MP3.Bitrate, 8u, 320u);
		Assert.Equal(22050u, MP3.Samplerate);
		Assert.Equal(new byte[] { 1, 1 }, MP3.byBitrateType); // Variable: a Xing header
		Assert.Equal(1u, MP3.MediaType);

		iPodTrackItem M4A = Tracks.Find(T => T.Title == "Second Song");
		Assert.Equal("Other Artist", M4A.Artist);
		Assert.Equal("Other Band", M4A.AlbumArtist);
		Assert.Equal(5, M4A.TrackNum);
		Assert.Equal(2, M4A.DiscNum);
		Assert.Equal(1999, M4A.ReleaseDate.Year);
		Assert.InRange(M4A.Length_ms, 2900u, 3200u);
		Assert.Equal(44100u, M4A.Samplerate);
		Assert.Equal(1u, M4A.MediaType);

		// Each file was copied into a Music folder under a new name, which Location gives.
		Assert.Matches(@"^\\iPod_Control\\Music\\F0[0-3]\\[A-Z]{4}\.mp3$", MP3.Location);
		// The drive folder joined with Location finds the copy, which matches the source byte for
		// byte.
		Assert.Equal(File.ReadAllBytes(Fixture.Data("song.mp3")), File.ReadAllBytes(sDrive + MP3.Location));
		Assert.Equal(File.ReadAllBytes(Fixture.Data("song.m4a")), File.ReadAllBytes(sDrive + M4A.Location));
		// Each added track got new IDs of both kinds.
		Assert.NotEqual(MP3.TrackID16, M4A.TrackID16);
		Assert.NotEqual(MP3.TrackDBID, M4A.TrackDBID);
	}

	[Fact]
	public void WavAndAacTracksTakeTheirTypeAlone()
	{
		iPodDatabase DB = new iPodDatabase(Fixture.MakeIPod());
		// Both tracks are read through one reader over 1000 zero bytes, which hold no tags.
		BinaryReader BR = new BinaryReader(new MemoryStream(new byte[1000]));

		iPodTrackItem Wav = new iPodTrackItem(BR, DB, (int)Source.FILE_WAV);
		iPodTrackItem Aac = new iPodTrackItem(BR, DB, (int)Source.FILE_AAC);

		Assert.Equal(1u, Wav.MediaType);
		// WAV gets media type 1 and AAC 2; the size is the stream's 1000 bytes and no title is
		// found.
		Assert.Equal(2u, Aac.MediaType);
		Assert.Equal(1000u, Aac.FileSize);
		Assert.Null(Aac.Title);
	}

	[Fact]
	public void DeletesATrackFromLibraryPlaylistsAndDisk()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		iPodTrackItem Gone = Fixture.AddFile(DB, "song.mp3", "Gone");
		iPodTrackItem Kept = Fixture.AddFile(DB, "song.m4a", "Kept");
		// The playlist holds both tracks, so removing one must drop it from this list as well.
		iPodPlaylist Playlist = new iPodPlaylist(DB, "Both");
		Playlist.Items.AddRange(new iPodTrackItem[] { Gone, Kept });
		DB.Playlists.Add(Playlist);

		DB.RemoveTrack(Gone);
		DB.Save();

		// Gone.Location still names the copied file, which is no longer on the drive after Save.
		Assert.False(File.Exists(sDrive + Gone.Location));
		iPodDatabase Reopened = new iPodDatabase(sDrive);
		Assert.Equal("Kept", Assert.Single(Reopened.Tracks).Title);
		Assert.Equal("Kept", Assert.Single(Reopened.Playlists.Find(P => P.Title == "Both").Items).Title);
	}

	[Fact]
	public void MakesPlaylistsOfTracks()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		iPodTrackItem One = Fixture.AddFile(DB, "song.mp3", "One");
		iPodTrackItem Two = Fixture.AddFile(DB, "song.m4a", "Two");
		iPodPlaylist Named = new iPodPlaylist(DB, "Road Trip");
		Named.Items.AddRange(new iPodTrackItem[] { Two, One });
		// An empty title reads back as "Untitled playlist"; Bare, made with no title, is checked
		// only for its item.
		iPodPlaylist Untitled = new iPodPlaylist(DB, "");
		Untitled.Items.Add(One);
		iPodPlaylist Bare = new iPodPlaylist(DB);
		Bare.Items.Add(Two);
		DB.Playlists.Add(Named);
		DB.Playlists.Add(Untitled);
		DB.Playlists.Add(Bare);

		DB.Save();

		Fixture.CheckLengths(sDrive);
		List<iPodPlaylist> Playlists = new iPodDatabase(sDrive).Playlists;
		// The master stays first, then Named, Untitled and Bare at indexes 1 to 3 in the order
		// added.
		Assert.Equal(4, Playlists.Count);
		// Items keep the order given, not the library's.
		Assert.Equal(new string[] { "Two", "One" },
			Playlists[1].Items.ConvertAll(T => T.Title).ToArray());
		Assert.Equal("Road Trip", Playlists[1].Title);
		Assert.False(Playlists[1].Master);
		Assert.Equal("Untitled playlist", Playlists[2].Title);
		Assert.Equal("One", Assert.Single(Playlists[2].Items).Title);
		Assert.NotEqual(Playlists[1].PlaylistID, Playlists[2].PlaylistID);
		Assert.Equal("Two", Assert.Single(Playlists[3].Items).Title);
	}

	[Fact]
	public void SavesAndReopensWithTheSameContent()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		Fixture.AddFile(DB, "song.mp3", "One");
		iPodTrackItem Two = Fixture.AddFile(DB, "song.mp3", "Two");
		iPodTrackItem Three = Fixture.AddFile(DB, "song.m4a", "Three");
		// A negative volume, a sort tag and an empty genre must all survive the round trip.
		Two.Volume = -20;
		Two.SortingComposer = "Composer, A";
		Three.Genre = "";

		DB.Save();

		Fixture.CheckLengths(sDrive);
		iPodDatabase Reopened = new iPodDatabase(sDrive);
		Assert.Equal(DB.Tracks.Count, Reopened.Tracks.Count);
		foreach (iPodTrackItem Track in DB.Tracks)
		{
			// Tracks are matched by their 16-bit ID, which saving keeps.
			iPodTrackItem Read = Reopened.Tracks.Find(T => T.TrackID16 == Track.TrackID16);
			Assert.Equal(Track.TrackDBID, Read.TrackDBID);
			Assert.Equal(Track.Title, Read.Title);
			Assert.Equal(Track.Location, Read.Location);
			Assert.Equal(Track.Artist, Read.Artist);
			Assert.Equal(Track.Genre, Read.Genre);
			Assert.Equal(Track.SortingComposer, Read.SortingComposer);
			Assert.Equal(Track.Volume, Read.Volume);
			Assert.Equal(Track.Length_ms, Read.Length_ms);
			Assert.Equal(Track.Samplerate, Read.Samplerate);
			Assert.Equal(Track.ReleaseDate, Read.ReleaseDate);
			Assert.Equal(Track.MediaType, Read.MediaType);
		}

		// Two tracks share an album, so the album list holds two records.
		byte[] by = File.ReadAllBytes(sDrive + "/iPod_Control/iTunes/iTunesDB");
		// The first "m" from offset 104 is the first mhsd, right after the file header; its
		// 96-byte header is followed by the album list.
		int nAlbums = Array.FindIndex(by, 104, b => b == (byte)'m') + 96;
		Assert.Equal("mhla", Fixture.Tag(by, nAlbums));
		// mhla keeps its record count at offset 8: One and Two, from the same MP3, share one album
		// record and Three has the other.
		Assert.Equal(2u, Fixture.U32(by, nAlbums + 8));
	}

	[Fact]
	public void SavesLongerHeadersAndOtherDatasetsAsRead()
	{
		string sDrive = Fixture.MakeIPod();
		string sFile = sDrive + "/iPod_Control/iTunes/iTunesDB";
		// In the blank file the three lists start at 200, 388 and 576, each 96 bytes after its
		// mhsd. Each splice adds four zero bytes at the end of a 92-byte list header and adds four
		// to that header's length, to its mhsd's total at nList - 88 and to the file's total at 8.
		// Going from the last list backwards keeps the earlier offsets valid.
		byte[] by = File.ReadAllBytes(sFile);
		// The headers of the playlist, track and album lists (mhlp, mhlt, mhla) and of the first
		// mhsd grow by four bytes, the last first.
		foreach (int nList in new int[] { 576, 388, 200 })
			by = Fixture.Splice(by, nList + 92, 0, new byte[4], nList + 4, nList - 88, 8);
		by = Fixture.Splice(by, 200, 0, new byte[4], 108, 112, 8);
		// A dataset of type 5 follows, an empty list with bytes of its own in its header.
		MemoryStream MS = new MemoryStream();
		// A 96-byte mhsd header with total 188 and type 5, then a 92-byte mhlp header that lists
		// no playlists and whose last 80 bytes count 1 to 80.
		BinaryWriter BW = new BinaryWriter(MS);
		BW.Write(Encoding.ASCII.GetBytes("mhsd"));
		BW.Write(96);
		BW.Write(96 + 92);
		BW.Write(5);
		BW.Write(new byte[80]);
		BW.Write(Encoding.ASCII.GetBytes("mhlp"));
		BW.Write(92);
		BW.Write(0);
		for (int i = 1; i <= 80; i++)
			BW.Write((byte)i);
		byte[] byDataset = MS.ToArray();
		by = Fixture.Splice(by, by.Length, 0, byDataset, 8);
		by[20]++;
		// The splice raised the file's total at offset 8, and the dataset count at offset 20 was
		// raised by one, so the reader meets the added mhsd.
		File.WriteAllBytes(sFile, by);

		iPodDatabase DB = new iPodDatabase(sDrive);
		Fixture.AddFile(DB, "song.mp3", "One");
		DB.Save();

		Fixture.CheckLengths(sDrive);
		iPodDatabase Reopened = new iPodDatabase(sDrive);
		Assert.Equal("One", Assert.Single(Reopened.Tracks).Title);
		Assert.Equal("iPod", Assert.Single(Reopened.Playlists).Title);
		byte[] bySaved = File.ReadAllBytes(sFile);
		// The type-5 dataset comes back unchanged at the end of the saved file.
		Assert.Equal(byDataset, bySaved.Skip(bySaved.Length - byDataset.Length).ToArray());
	}

	[Fact]
	public void ReadsAnEmptyTitleAsNoneAndLeavesOutTracksWithNoLocation()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		Fixture.AddFile(DB, "song.mp3", "X");
		// A track with no Location stays in memory but is not written.
		Fixture.AddFile(DB, "song.m4a", "Lost").Location = null;
		DB.Save();
		Fixture.CheckLengths(sDrive);

		// The one track written gets an empty title child.
		string sFile = sDrive + "/iPod_Control/iTunes/iTunesDB";
		byte[] by = File.ReadAllBytes(sFile);
		// The list header is 92 bytes, so the one track record starts right after it; its header
		// length leads to its first child, the title.
		int nList = FindTag(by, "mhlt"), nTrack = nList + 92;
		// The title mhod holds "X" as two UTF-16 bytes from offset 40; cutting them leaves an
		// empty string, and the splice shrinks the mhod's total at 8, its string length at 28, the
		// track's total, the mhsd's and the file's.
		int nTitle = nTrack + (int)Fixture.U32(by, nTrack + 4);
		by = Fixture.Splice(by, nTitle + 40, 2, new byte[0], nTitle + 8, nTitle + 28, nTrack + 8, nList - 88, 8);
		File.WriteAllBytes(sFile, by);

		DB = new iPodDatabase(sDrive);
		// An empty title reads as null, and saving again must still give consistent lengths.
		Assert.Null(Assert.Single(DB.Tracks).Title);
		// The master playlist sorts the track by title.
		DB.Save();
		Fixture.CheckLengths(sDrive);
	}

	[Fact]
	public void MasterPlaylistIndexesSortCaseBlindWithDigitsLast()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		Fixture.AddFile(DB, "song.mp3", "beta");
		Fixture.AddFile(DB, "song.mp3", "Alpha");
		Fixture.AddFile(DB, "song.mp3", "2 Step");

		// In ID order the titles are beta, Alpha, 2 Step.
		DB.Save();

		// The master's first column mhod (type 52) sorts by title (3): indexes into the tracks in
		// ID order; its jump table (type 53) follows.
		byte[] by = File.ReadAllBytes(sDrive + "/iPod_Control/iTunes/iTunesDB");
		// The first mhyp is the master playlist; its header length leads to its title mhod, and
		// each mhod's total at 8 leads to the next.
		int nMaster = FindTag(by, "mhyp");
		int nTitle = nMaster + (int)Fixture.U32(by, nMaster + 4);
		int nColumn = nTitle + (int)Fixture.U32(by, nTitle + 8);
		// Offset 12 of an mhod is its type, and 24 holds this column's sort field.
		Assert.Equal(52u, Fixture.U32(by, nColumn + 12));
		Assert.Equal(3u, Fixture.U32(by, nColumn + 24));
		// Sorting case-blind with digits last gives Alpha, beta, 2 Step, that is indexes 1, 0, 2,
		// stored from offset 72.
		Assert.Equal(new uint[] { 1, 0, 2 }, new uint[] {
			Fixture.U32(by, nColumn + 72), Fixture.U32(by, nColumn + 76), Fixture.U32(by, nColumn + 80) });

		int nJump = nColumn + (int)Fixture.U32(by, nColumn + 8);
		Assert.Equal(53u, Fixture.U32(by, nJump + 12));
		// A 40-byte header plus one 12-byte entry for each starting character: three here.
		Assert.Equal(40u + 3 * 12, Fixture.U32(by, nJump + 8));
		// Letter, start and count of each entry: A and B in order, the digit after Z.
		string sEntries = "";
		for (int i = nJump + 40; i < nJump + 76; i += 12)
			sEntries += (char)by[i] + ":" + Fixture.U32(by, i + 4) + "+" + Fixture.U32(by, i + 8) + " ";
		// The title starting with 2 is filed under "0" after the letters, at sorted position 2.
		Assert.Equal("A:0+1 B:1+1 0:2+1 ", sEntries);
	}

	/// <summary>
	/// Returns the offset of the first occurrence of a four-byte tag, scanning from the start of
	/// the file.
	/// </summary>
	static int FindTag(byte[] by, string sTag)
	{
		for (int i = 0; ; i++)
			if (Fixture.Tag(by, i) == sTag)
				return i;
	}
}
