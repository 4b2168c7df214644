/*
 * Sets album art on one track, lets a second track take it through the track editor's "Same as
 * (ID)" controls, and leaves a third bare, then saves and reopens the library. The result must
 * hold a single image in the artwork file, shared by the two tracks, close to the original pixels.
 * The editor is scripted from its Shown event, so ShowEditDialog returns only after the scripted
 * Save click.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using dorvetra;
using Xunit;

public class ArtworkTests
{
	[Fact]
	public void ArtIsSavedAndReadBackSharedByTwoTracks()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		iPodTrackItem First = Fixture.AddFile(DB, "song.mp3", "First");
		iPodTrackItem Second = Fixture.AddFile(DB, "song.mp3", "Second");
		iPodTrackItem Bare = Fixture.AddFile(DB, "song.mp3", "Bare");
		// A 100 by 100 image, the ArtDimension a blank library reports, with a white top-left
		// quarter so pixels of both colours can be compared.
		Bitmap Art = new Bitmap(100, 100, PixelFormat.Format32bppArgb);
		using (Graphics G = Graphics.FromImage(Art))
		{
			G.Clear(Color.FromArgb(200, 30, 90));
			G.FillRectangle(Brushes.White, 0, 0, 50, 50);
		}
		First.AlbumArt = Art;
		DB.AlbumArt.Add(Art);
		// The second track takes the first's art in the editor's "Same as (ID)".
		TrackEditorForm Editor = new TrackEditorForm();
		Editor.Shown += delegate
		{
			// Tab index 2 holds the art controls, and the ID box takes the first track's 16-bit
			// ID.
			Fixture.Field<TabControl>(Editor, "tcTabs").SelectedIndex = 2;
			Fixture.Field<IntegerTextBox>(Editor, "tbAlbumArtFromID").Value = (int)First.TrackID16;
			Fixture.Field<Button>(Editor, "buAlbumArtFromID").PerformClick();
			Fixture.Field<Button>(Editor, "buSave").PerformClick();
		};
		Editor.ShowEditDialog(Second);

		// Save writes the F1028_1.ithmb file checked next; at two bytes a pixel one 100 by 100
		// image is 20,000 bytes, so a second copy would double the length.
		DB.Save();

		// The shared image is written once.
		Assert.Equal(100 * 100 * 2, new FileInfo(sDrive + "/iPod_Control/Artwork/F1028_1.ithmb").Length);
		iPodDatabase Reopened = new iPodDatabase(sDrive);
		Bitmap Read = Assert.Single(Reopened.AlbumArt);
		Assert.Same(Read, Reopened.Tracks.Find(T => T.Title == "First").AlbumArt);
		Assert.Same(Read, Reopened.Tracks.Find(T => T.Title == "Second").AlbumArt);
		Assert.Null(Reopened.Tracks.Find(T => T.Title == "Bare").AlbumArt);
		Assert.Equal(new Size(100, 100), Read.Size);
		foreach (Point P in new Point[] { new Point(10, 10), new Point(80, 80), new Point(99, 0) })
		{
			Color Want = Art.GetPixel(P.X, P.Y), Got = Read.GetPixel(P.X, P.Y);
			// The image comes back from two bytes a pixel, so each channel is checked only within
			// a tolerance, tighter for green.
			Assert.InRange(Got.R - Want.R, -8, 8);
			Assert.InRange(Got.G - Want.G, -4, 4);
			Assert.InRange(Got.B - Want.B, -8, 8);
		}
		// Each track gets its own artwork item ID even though the image is shared.
		Assert.NotEqual(0, First.ArtworkItemID);
		Assert.NotEqual(First.ArtworkItemID, Second.ArtworkItemID);
		// The track's record holds the image's ID as well.
		Assert.Equal(First.ArtworkItemID, Reopened.Tracks.Find(T => T.Title == "First").ArtworkItemID);
	}
}
