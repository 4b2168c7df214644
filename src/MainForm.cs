using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using dorvetra;

/* MainForm: the main window. When it opens it searches for the iPod and opens its library;
 * it lists the playlists and their tracks, and adds, edits and deletes tracks, makes playlists
 * and saves the library back to the iPod.
 */

class MainForm : Form
{
	/// <summary>
	/// The kind of media source of each file type that Add offers.
	/// </summary>
	static Dictionary<string, Source> FileSources = new Dictionary<string, Source> {
		{ ".mp3", Source.FILE_MP3 },
		{ ".m4a", Source.FILE_M4A }, { ".m4b", Source.FILE_M4A },
		{ ".m4v", Source.FILE_M4A }, { ".mp4", Source.FILE_M4A },
		{ ".aac", Source.FILE_AAC },
		{ ".wav", Source.FILE_WAV }
	};

	ProgressBar pbSearch;
	Label lbStatus;
	ListBox lbPlaylists;
	ListView lvTracks;
	Panel pButtons;
	Button buAdd, buEdit, buDelete, buSave, buNewPlaylist;
	TextBox tbPlaylistTitle;

	internal iPodDatabase iPodDB;

	public MainForm()
	{
		#region Form elements and layout

		this.Text = Constants.ApplicationName + " " + Constants.Version;
		this.Width = 760;
		this.Height = 520;

		pButtons = new Panel();
		pButtons.Location = new Point(10, 10);
		pButtons.Size = new Size(this.ClientSize.Width - 20, 30);
		// Nothing can be done to a library before one is open.
		pButtons.Enabled = false;

		buAdd = new Button();
		buAdd.Location = new Point(0, 2);
		buAdd.Text = "Add...";
		buAdd.Click += new EventHandler(buAdd_Click);

		buEdit = new Button();
		buEdit.Location = new Point(80, 2);
		buEdit.Text = "Edit...";
		buEdit.Click += new EventHandler(buEdit_Click);

		buDelete = new Button();
		buDelete.Location = new Point(160, 2);
		buDelete.Text = "Delete";
		buDelete.Click += new EventHandler(buDelete_Click);

		buSave = new Button();
		buSave.Location = new Point(240, 2);
		buSave.Text = "Save";
		buSave.Click += new EventHandler(buSave_Click);

		tbPlaylistTitle = new TextBox();
		tbPlaylistTitle.Location = new Point(400, 4);
		tbPlaylistTitle.Width = 180;

		buNewPlaylist = new Button();
		buNewPlaylist.Location = new Point(590, 2);
		buNewPlaylist.Width = 110;
		buNewPlaylist.Text = "New playlist";
		buNewPlaylist.Click += new EventHandler(buNewPlaylist_Click);

		pButtons.Controls.AddRange(new Control[] {
			buAdd, buEdit, buDelete, buSave, tbPlaylistTitle, buNewPlaylist });

		lbPlaylists = new ListBox();
		lbPlaylists.Location = new Point(10, 50);
		lbPlaylists.Size = new Size(160, this.ClientSize.Height - 90);
		lbPlaylists.DisplayMember = "TitleString";
		lbPlaylists.SelectedIndexChanged += new EventHandler(delegate(object s, EventArgs e) { ListTracks(); });

		lvTracks = new ListView();
		lvTracks.Location = new Point(180, 50);
		lvTracks.Size = new Size(this.ClientSize.Width - 190, this.ClientSize.Height - 90);
		lvTracks.View = View.Details;
		lvTracks.FullRowSelect = true;
		lvTracks.HideSelection = false;
		lvTracks.Columns.Add("ID", 40);
		lvTracks.Columns.Add("Title", 150);
		lvTracks.Columns.Add("Artist", 110);
		lvTracks.Columns.Add("Album", 110);
		lvTracks.Columns.Add("Disc", 40);
		lvTracks.Columns.Add("Time", 50);
		lvTracks.Columns.Add("Art", 40);
		lvTracks.DoubleClick += new EventHandler(buEdit_Click);

		pbSearch = new ProgressBar();
		pbSearch.Location = new Point(10, this.ClientSize.Height - 30);
		pbSearch.Size = new Size(160, 20);
		pbSearch.Style = Constants.PBStyle;

		lbStatus = new Label();
		lbStatus.Location = new Point(180, this.ClientSize.Height - 28);
		lbStatus.Size = new Size(this.ClientSize.Width - 190, 20);

		this.Controls.AddRange(new Control[] { pButtons, lbPlaylists, lvTracks, pbSearch, lbStatus });

		#endregion

		this.Shown += new EventHandler(MainForm_Shown);
	}

	/// <summary>
	/// Searches for iPods in the background, the progress shown in the progress bar.
	/// </summary>
	private void MainForm_Shown(object sender, EventArgs e)
	{
		FindDevicesForm fdf = new FindDevicesForm();
		BackgroundWorker bwSearch = new BackgroundWorker();
		bwSearch.WorkerReportsProgress = true;
		bwSearch.DoWork += new DoWorkEventHandler(fdf.GetIPodList);
		bwSearch.ProgressChanged += new ProgressChangedEventHandler(delegate(object s, ProgressChangedEventArgs pe)
		{ pbSearch.Value = pe.ProgressPercentage; });
		bwSearch.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwSearch_RunWorkerCompleted);
		lbStatus.Text = "Searching for iPods...";
		bwSearch.RunWorkerAsync("open");
	}

	private void bwSearch_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		FindDevicesForm fdf = (FindDevicesForm)e.Result;
		if (fdf.ChooseIPod() == DialogResult.Yes)
			OpenIPod(fdf.sDriveLetter);
		else
			lbStatus.Text = "No iPod was found.";
	}

	/// <summary>
	/// Opens the library of the iPod at the given drive and lists the master playlist's tracks.
	/// </summary>
	internal void OpenIPod(string sDrive)
	{
		iPodDB = new iPodDatabase(sDrive);
		lbPlaylists.Items.Clear();
		foreach (iPodPlaylist Playlist in iPodDB.Playlists)
			lbPlaylists.Items.Add(Playlist);
		lbPlaylists.SelectedIndex = iPodDB.Playlists.FindIndex(Playlist => Playlist.Master);
		pButtons.Enabled = true;
		lbStatus.Text = "iPod at " + sDrive;
	}

	/// <summary>
	/// Lists the chosen playlist's tracks; the master playlist holds all of them.
	/// </summary>
	private void ListTracks()
	{
		iPodPlaylist Playlist = (iPodPlaylist)lbPlaylists.SelectedItem;
		lvTracks.BeginUpdate();
		lvTracks.Items.Clear();
		if (Playlist != null)
		{
			foreach (iPodTrackItem Track in (Playlist.Master ? iPodDB.Tracks : Playlist.Items))
			{
				ListViewItem Item = new ListViewItem(new string[] {
					Track.TrackID16.ToString(), Track.Title ?? "", Track.Artist ?? "", Track.Album ?? "",
					Track.DiscNumString, Track.TimeLength, Track.HasArt ? "Yes" : "" });
				Item.Tag = Track;
				lvTracks.Items.Add(Item);
			}
		}
		lvTracks.EndUpdate();
	}

	private iPodTrackItem[] SelectedTracks()
	{
		List<iPodTrackItem> Tracks = new List<iPodTrackItem>();
		foreach (ListViewItem Item in lvTracks.SelectedItems)
			Tracks.Add((iPodTrackItem)Item.Tag);
		return Tracks.ToArray();
	}

	private void buAdd_Click(object sender, EventArgs e)
	{
		OpenFileDialog ofd = new OpenFileDialog();
		ofd.Title = "Add audio files";
		ofd.Filter = "Audio files|*.mp3;*.m4a;*.m4b;*.m4v;*.mp4;*.aac;*.wav";
		ofd.Multiselect = true;

		if (ofd.ShowDialog() == DialogResult.OK)
			AddFiles(ofd.FileNames);
	}

	/// <summary>
	/// Reads a track from each file, makes it the library's own (new IDs, the file to copy) and
	/// shows it in the Add dialog; Add copies the file to the iPod and adds the track.
	/// </summary>
	internal void AddFiles(string[] sFiles)
	{
		foreach (string sFile in sFiles)
		{
			iPodTrackItem FileTrack;
			using (BinaryReader BR = new BinaryReader(File.OpenRead(sFile)))
				FileTrack = new iPodTrackItem(BR, iPodDB, (int)FileSources[Path.GetExtension(sFile).ToLower()]);
			iPodTrackItem Track = new iPodTrackItem(iPodDB, FileTrack, sFile);
			if (new TrackEditorForm().ShowAddDialog(Track) == DialogResult.Yes)
				iPodDB.AddTrack(Track);
		}
		ListTracks();
	}

	/// <summary>
	/// Edits one selected track, or several at once.
	/// </summary>
	private void buEdit_Click(object sender, EventArgs e)
	{
		iPodTrackItem[] Tracks = SelectedTracks();
		DialogResult Result;
		if (Tracks.Length == 1)
			Result = new TrackEditorForm().ShowEditDialog(Tracks[0]);
		else
			Result = new TrackEditorForm().ShowBatchEditDialog(Tracks);
		if (Result == DialogResult.Yes)
			ListTracks();
	}

	private void buDelete_Click(object sender, EventArgs e)
	{
		foreach (iPodTrackItem Track in SelectedTracks())
			iPodDB.RemoveTrack(Track);
		ListTracks();
	}

	/// <summary>
	/// Makes a playlist of the selected tracks, titled as typed beside the button.
	/// </summary>
	private void buNewPlaylist_Click(object sender, EventArgs e)
	{
		iPodPlaylist Playlist = new iPodPlaylist(iPodDB, tbPlaylistTitle.Text);
		Playlist.Items.AddRange(SelectedTracks());
		iPodDB.Playlists.Add(Playlist);
		lbPlaylists.Items.Add(Playlist);
		tbPlaylistTitle.Text = "";
	}

	private void buSave_Click(object sender, EventArgs e)
	{
		iPodDB.Save();
		lbStatus.Text = "Saved to the iPod.";
	}
}
