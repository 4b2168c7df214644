/*
 * Drives TrackEditorForm from its Shown event, setting private controls by reflection and clicking
 * its buttons. The tests cover a single edit that is saved and read back, years the date box
 * refuses, and a batch edit that changes only the ticked fields. Each Show...Dialog returns Yes
 * after a save and No after a cancel, or when it shows nothing.
 */
using System;
using System.Windows.Forms;
using dorvetra;
using Xunit;

public class EditorTests
{
	[Fact]
	public void EditsOneTrackAndSavesIt()
	{
		string sDrive = Fixture.MakeIPod();
		iPodDatabase DB = new iPodDatabase(sDrive);
		iPodTrackItem Track = Fixture.AddFile(DB, "song.mp3", "Old Title");
		TrackEditorForm Editor = new TrackEditorForm();
		// The handler runs once the modal editor is on screen, and ShowEditDialog returns after
		// the Save click closes it.
		Editor.Shown += delegate
		{
			Fixture.Field<TextBox>(Editor, "tbTitle").Text = "New Title";
			// A bare year is saved as the first of January of that year.
			Fixture.Field<TextBox>(Editor, "tbDate").Text = "1987";
			Fixture.Field<TextBox>(Editor, "tbSortingAlbum").Text = "Album, Some";
			Fixture.Field<Button>(Editor, "buSave").PerformClick();
		};

		Assert.Equal(DialogResult.Yes, Editor.ShowEditDialog(Track));
		DB.Save();

		iPodTrackItem Read = Assert.Single(new iPodDatabase(sDrive).Tracks);
		Assert.Equal("New Title", Read.Title);
		Assert.Equal(new DateTime(1987, 1, 1), Read.ReleaseDate);
		Assert.Equal("Album, Some", Read.SortingAlbum);
		// Fields the editor did not touch keep the tags read from the file.
		Assert.Equal("Some Artist", Read.Artist);
	}

	[Fact]
	public void RefusesABadYearAndCancelKeepsTheTrack()
	{
		iPodDatabase DB = new iPodDatabase(Fixture.MakeIPod());
		iPodTrackItem Track = Fixture.AddFile(DB, "song.mp3", "Old Title");
		TrackEditorForm Editor = new TrackEditorForm();
		// Counts the message boxes, one for each refused Save.
		int nRefused = 0;
		Editor.Shown += delegate
		{
			Fixture.Field<TextBox>(Editor, "tbTitle").Text = "New Title";
			// Each refusal's message box is closed; the editor stays open, then is cancelled.
			foreach (string sYear in new string[] { "0", "10000" })
			{
				// 0 and 10000 both lie outside the years the box accepts, so each Save click opens
				// a message box instead of closing the editor.
				Fixture.Field<TextBox>(Editor, "tbDate").Text = sYear;
				using (Fixture.AnswerDialogs(F => { nRefused++; F.Close(); }))
					Fixture.Field<Button>(Editor, "buSave").PerformClick();
			}
			Assert.True(Editor.Visible);
			Fixture.Field<Button>(Editor, "buCancel").PerformClick();
		};

		Assert.Equal(DialogResult.No, Editor.ShowEditDialog(Track));
		Assert.Equal(2, nRefused);
		Assert.Equal("Old Title", Track.Title);
		// Cancel leaves the track as read: its old title and 2001, the year from the file's tags.
		Assert.Equal(2001, Track.ReleaseDate.Year);
	}

	[Fact]
	public void BatchEditChangesOnlyTickedFields()
	{
		iPodDatabase DB = new iPodDatabase(Fixture.MakeIPod());
		iPodTrackItem[] Tracks = new iPodTrackItem[] {
			Fixture.AddFile(DB, "song.mp3", "One"), Fixture.AddFile(DB, "song.m4a", "Two"),
			Fixture.AddFile(DB, "song.mp3", "Three") };
		// The others have media type 1, so the batch starts with differing media types.
		Tracks[1].MediaType = 2;
		TrackEditorForm Editor = new TrackEditorForm();
		Editor.Shown += delegate
		{
			// The artists differ, so their box starts unticked; the title box is left so.
			Assert.False(Fixture.Field<CheckBox>(Editor, "chArtist").Checked);
			Fixture.Field<CheckBox>(Editor, "chArtist").Checked = true;
			Fixture.Field<TextBox>(Editor, "tbArtist").Text = "The Band";
			Fixture.Field<TextBox>(Editor, "tbTitle").Text = "Same";
			// The media types differ too: ticked with none chosen, each track keeps its own.
			Fixture.Field<CheckBox>(Editor, "chMediaType").Checked = true;
			Fixture.Field<Button>(Editor, "buSave").PerformClick();
		};

		Assert.Equal(DialogResult.Yes, Editor.ShowBatchEditDialog(Tracks));

		Assert.Equal(new string[] { "The Band", "The Band", "The Band" },
			Array.ConvertAll(Tracks, T => T.Artist));
		Assert.Equal(new string[] { "One", "Two", "Three" }, Array.ConvertAll(Tracks, T => T.Title));
		// Fields left alone keep each track's own value, here the second file's album.
		Assert.Equal("Other Album", Tracks[1].Album);
		Assert.Equal(new uint[] { 1, 2, 1 }, Array.ConvertAll(Tracks, T => T.MediaType));
		// One track is no batch: nothing is shown.
		Assert.Equal(DialogResult.No, new TrackEditorForm().ShowBatchEditDialog(new iPodTrackItem[] { Tracks[0] }));
	}
}
