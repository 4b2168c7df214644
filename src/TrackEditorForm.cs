using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using dorvetra;

/* TrackEditorForm: Dialog window with form elements filled out so the user
 * can read and modify the track's contents, including title, artist, and
 * other tags. 
 */

class TrackEditorForm : Form
{
	/// <summary>
	/// Each entry pairs a numeric media-type code (a uint) with its display name. The combo box
	/// lists the names in this same order, so a combo index is also an index into this array.
	/// MediaTypeToArrayIndex and both save paths rely on that match, so adding an entry here adds
	/// it to the drop-down with no other change.
	/// </summary>
	static object[] MediaTypes = new object[] {
		new object[] { 1u, "Audio" },
		new object[] { 2u, "Video" }
	};

	/// <summary>
	/// The four pages are created in a fixed order: 0 General, 1 Sorting Data, 2 Artwork, 3 Arcane.
	/// Code below addresses them only by index, so reordering the Add calls would put controls on
	/// the wrong pages.
	/// </summary>
	TabControl tcTabs;

	// Main tab

	TextBox tbHeader;
	STextBox tbTitle, tbArtist, tbAlbum, tbAlbumArtist, tbGenre, tbComposer;
	IntegerTextBox tbTrackNum, tbDiscNum;
	STextBox tbDate;
	ComboBox cbMediaType;
	/// <summary>
	/// Each tick box is paired by name with one input, and its CheckedChanged handler enables that
	/// input. They are placed on the tab pages only by ShowBatchEditDialog, so in Edit and Add
	/// modes they exist but are never shown, and the single-track save path never reads them.
	/// </summary>
	CheckBox chTitle, chArtist, chAlbum, chAlbumArtist, chGenre, chComposer;
	CheckBox chTrackNum, chDiscNum, chDate, chMediaType;

	// Sorting keys tab

	STextBox tbSortingTitle, tbSortingArtist, tbSortingAlbum;
	STextBox tbSortingAlbumArtist, tbSortingComposer;
	CheckBox chSortingTitle, chSortingArtist, chSortingAlbum;
	CheckBox chSortingAlbumArtist, chSortingComposer;
	/// <summary>
	/// These helper labels show the plain value (title, artist and so on) above each sorting box,
	/// and double-clicking one copies its text into that box.
	/// </summary>
	Label lbSortingTitleHelper, lbSortingArtistHelper, lbSortingAlbumHelper;
	Label lbSortingAlbumArtistHelper, lbSortingComposerHelper;

	// Art tab

	Panel pArtPanel1, pArtPanel2;
	Button buAlbumArtLoad, buAlbumArtBrowse, buAlbumArtCancelBrowse;
	Button buAlbumArtRemove, buAlbumArtFromID;
	Label lbAlbumArtFromID;
	IntegerTextBox tbAlbumArtFromID;
	PictureBox pbAlbumArt;
	ListView lvArtBrowser;
	Label lbArtBrowserDirections;
	/// <summary>
	/// In batch mode this tick gates the whole pArtPanel1 and decides whether art is written to the
	/// tracks on save.
	/// </summary>
	CheckBox chAlbumArt;

	// Arcane tab

	STextBox tbLocation;
	IntegerTextBox tbLength_ms;
	/// <summary>
	/// The slider's value is copied unchanged into the track's Volume on save, so its range -255 to
	/// 255 is the range written.
	/// </summary>
	TrackBar trbVolume;
	Button buVolumeReset;

	// Save and cancel buttons

	Button buSave, buCancel;



	/// <summary>
	/// Track is used in Edit and Add modes and Tracks in BatchEdit. Which one holds data depends on
	/// Mode, which is set by the Show method that opened the dialog.
	/// </summary>
	iPodTrackItem Track;
	iPodTrackItem[] Tracks;

	/// <summary>
	/// Taken from the track, or from the first track in batch mode. The art handlers use its
	/// AlbumArt list to tell shared bitmaps from ones this dialog created, and its ArtDimension to
	/// size loaded images, so it must be non-null before any art button is used.
	/// </summary>
	iPodDatabase iPodDB;

	/// <summary>
	/// This starts as Unset, and each Show method sets it before calling FillOutForm. FillOutForm
	/// and SaveClickHandler branch on it; with Unset they fill and write no fields.
	/// </summary>
	EditMode Mode = EditMode.Unset;



	/// <summary>
	/// The constructor builds and positions every control and wires the handlers, but puts no track
	/// data in them. That happens in FillOutForm, once a Show method has set Mode.
	/// </summary>
	public TrackEditorForm()
	{
		#region Form elements and layout

		// This makes a fixed-size dialog with no minimise or maximise buttons and no taskbar
		// entry, since the Show methods open it modally.
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		FormBorderStyle = FormBorderStyle.FixedDialog;

		this.Width = 500;
		this.Height = 425;

		Panel pHeader = new Panel();
		pHeader.Location = new Point(10, 10);
		// The header spans the client width minus a 10px margin on each side.
		pHeader.Size = new Size(this.ClientSize.Width - 20, 50);
		pHeader.BorderStyle = BorderStyle.FixedSingle;

		tcTabs = new TabControl();

		tcTabs.TabPages.Add("General");
		tcTabs.TabPages.Add("Sorting Data");
		tcTabs.TabPages.Add("Artwork");
		tcTabs.TabPages.Add("Arcane");
		tcTabs.Location = new Point(10, 70);
		// The tabs start at y=70 and end 45px above the client bottom, since height = ClientHeight
		// - 115. That leaves a strip for the Save and Cancel buttons placed at ClientHeight - 35.
		tcTabs.Size = new Size(this.ClientSize.Width - 20, this.ClientSize.Height - 95 - 20);
		tcTabs.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

		tbTitle = new STextBox();
		tbArtist = new STextBox();
		tbAlbum = new STextBox();
		tbAlbumArtist = new STextBox();
		tbGenre = new STextBox();
		tbComposer = new STextBox();
		tbTrackNum = new IntegerTextBox();
		tbDiscNum = new IntegerTextBox();
		tbDate = new STextBox();
		cbMediaType = new ComboBox();

		chTitle = new CheckBox();
		chArtist = new CheckBox();
		chAlbum = new CheckBox();
		chAlbumArtist = new CheckBox();
		chGenre = new CheckBox();
		chComposer = new CheckBox();
		chTrackNum = new CheckBox();
		chDiscNum = new CheckBox();
		chDate = new CheckBox();
		chMediaType = new CheckBox();

		

		tbSortingTitle = new STextBox();
		tbSortingArtist = new STextBox();
		tbSortingAlbum = new STextBox();
		tbSortingAlbumArtist = new STextBox();
		tbSortingComposer = new STextBox();

		chSortingTitle = new CheckBox();
		chSortingArtist = new CheckBox();
		chSortingAlbum = new CheckBox();
		chSortingAlbumArtist = new CheckBox();
		chSortingComposer = new CheckBox();



		Label lbTitle = new Label();
		Label lbArtist = new Label();
		Label lbAlbum = new Label();
		Label lbAlbumArtist = new Label();
		Label lbGenre = new Label();
		Label lbComposer = new Label();
		Label lbTrackNum = new Label();
		Label lbDiscNum = new Label();
		Label lbDate = new Label();
		Label lbMediaType = new Label();

		lbSortingTitleHelper = new Label();
		lbSortingArtistHelper = new Label();
		lbSortingAlbumHelper = new Label();
		lbSortingAlbumArtistHelper = new Label();
		lbSortingComposerHelper = new Label();

		lvArtBrowser = new ListView();
		chAlbumArt = new CheckBox();

		tbHeader = new TextBox();

		// Layout is suspended while hundreds of properties are set, and resumed at the end of the
		// constructor.
		this.SuspendLayout();

		tbHeader.Location = new Point(4, 4);
		// The box is inset 4px inside the panel border. It is multiline with a scroll bar because
		// the Edit header can run to four lines.
		tbHeader.Size = new Size(pHeader.ClientSize.Width - 8, pHeader.ClientSize.Height - 8);
		tbHeader.ReadOnly = true;
		tbHeader.Multiline = true;
		tbHeader.BorderStyle = BorderStyle.None;
		tbHeader.ScrollBars = ScrollBars.Vertical;

		// mediatabynext is a running y cursor for the General tab. Each field takes a 16px label
		// row (15 + 1) and then a 30px box row, so the second label lands at 10 + 16 + 30 = 56.
		int labelheight = 15;
		int labelhalflinespacing = 1;
		// This equals labelheight. The Arcane tab uses it for the same vertical steps.
		int labelhalffontheight = labelheight;
		int mediatabxstart = 270, mediatabwidth = 180;
		int mediatabynext = 10;

		// This colour sets the helper labels apart from ordinary captions, since double-clicking
		// them copies their text.
		Color MagicColour = Color.Indigo;

		lbTitle.Location = new Point(30, mediatabynext);
		lbTitle.Height = labelheight;
		lbTitle.Text = "Title:";
		mediatabynext += labelheight + labelhalflinespacing;
		// The tick sits 20px left of its box and 2px higher, and is 15px wide, so it fits in the
		// 30px left margin. For a box at x=30 it starts at x=10.
		chTitle.Location = new Point(30 - 20, mediatabynext - 2);
		chTitle.Width = 15;
		tbTitle.Location = new Point(30, mediatabynext);
		tbTitle.Width = mediatabwidth;
		mediatabynext += 30;

		lbArtist.Location = new Point(30, mediatabynext);
		lbArtist.Height = labelheight;
		lbArtist.Text = "Artist:";
		mediatabynext += labelheight + labelhalflinespacing;
		chArtist.Location = new Point(30 - 20, mediatabynext - 2);
		chArtist.Width = 15;
		tbArtist.Location = new Point(30, mediatabynext);
		tbArtist.Width = mediatabwidth;
		mediatabynext += 30;

		lbAlbum.Location = new Point(30, mediatabynext);
		lbAlbum.Height = labelheight;
		lbAlbum.Text = "Album:";
		mediatabynext += labelheight + labelhalflinespacing;
		chAlbum.Location = new Point(30 - 20, mediatabynext - 2);
		chAlbum.Width = 15;
		tbAlbum.Location = new Point(30, mediatabynext);
		tbAlbum.Width = mediatabwidth;
		mediatabynext += 30;

		lbAlbumArtist.Location = new Point(30, mediatabynext);
		lbAlbumArtist.Height = labelheight;
		lbAlbumArtist.Text = "Album Artist:";
		mediatabynext += labelheight + labelhalflinespacing;
		chAlbumArtist.Location = new Point(30 - 20, mediatabynext - 2);
		chAlbumArtist.Width = 15;
		tbAlbumArtist.Location = new Point(30, mediatabynext);
		tbAlbumArtist.Width = mediatabwidth;
		mediatabynext += 30;

		lbComposer.Location = new Point(30, mediatabynext);
		lbComposer.Height = labelheight;
		lbComposer.Text = "Composer:";
		mediatabynext += labelheight + labelhalflinespacing;
		chComposer.Location = new Point(30 - 20, mediatabynext - 2);
		chComposer.Width = 15;
		tbComposer.Location = new Point(30, mediatabynext);
		tbComposer.Width = mediatabwidth;

		// The cursor is reset to the top for the second column, which starts at x=270.
		mediatabynext = 10;

		lbGenre.Location = new Point(mediatabxstart, mediatabynext);
		lbGenre.Height = labelheight;
		lbGenre.Text = "Genre:";
		mediatabynext += labelheight + labelhalflinespacing;
		chGenre.Location = new Point(mediatabxstart - 20, mediatabynext - 2);
		chGenre.Width = 15;
		tbGenre.Location = new Point(mediatabxstart, mediatabynext);
		tbGenre.Width = mediatabwidth;
		mediatabynext += 30;

		// Track #, Disc # and Year share one row, 70px apart, each with a 40px box. Their y values
		// are computed from the same cursor, and the cursor isn't advanced between them.
		lbTrackNum.Location = new Point(mediatabxstart, mediatabynext);
		lbTrackNum.Size = new Size(70, labelheight);
		lbTrackNum.Text = "Track #:";
		chTrackNum.Location = new Point(mediatabxstart - 20, mediatabynext + labelheight + labelhalflinespacing - 2);
		chTrackNum.Width = 15;
		tbTrackNum.Location = new Point(mediatabxstart, mediatabynext + labelheight + labelhalflinespacing);
		tbTrackNum.Width = 40;

		lbDiscNum.Location = new Point(mediatabxstart + 70, mediatabynext);
		lbDiscNum.Size = new Size(70, labelheight);
		lbDiscNum.Text = "Disc #:";
		chDiscNum.Location = new Point(mediatabxstart + 70 - 20, mediatabynext + labelheight + labelhalflinespacing - 2);
		chDiscNum.Width = 15;
		tbDiscNum.Location = new Point(mediatabxstart + 70, mediatabynext + labelheight + labelhalflinespacing);
		tbDiscNum.Width = 40;

		lbDate.Location = new Point(mediatabxstart + 140, mediatabynext);
		lbDate.Size = new Size(70, labelheight);
		lbDate.Text = "Year:";
		chDate.Location = new Point(mediatabxstart + 140 - 20, mediatabynext + labelheight + labelhalflinespacing - 2);
		chDate.Width = 15;
		tbDate.Location = new Point(mediatabxstart + 140, mediatabynext + labelheight + labelhalflinespacing);
		tbDate.Width = 40;

		// This moves past the shared row: 16px for the labels plus 30px for the boxes.
		mediatabynext += labelheight + labelhalflinespacing + 30;

		lbMediaType.Location = new Point(mediatabxstart, mediatabynext);
		lbMediaType.Height = labelheight;
		lbMediaType.Text = "Media type:";
		chMediaType.Location = new Point(mediatabxstart - 20, mediatabynext + labelheight + labelhalflinespacing - 2);
		chMediaType.Width = 15;

		foreach (object[] type in MediaTypes)
			cbMediaType.Items.Add((string)type[1]);
		// DropDownList forbids typed text, so SelectedIndex is either -1 or a valid MediaTypes
		// index.
		cbMediaType.DropDownStyle = ComboBoxStyle.DropDownList;
		cbMediaType.Location = new Point(mediatabxstart, mediatabynext + labelheight + labelhalflinespacing);
		cbMediaType.Width = 100;

		// On the Sorting tab each caption is 68px wide. Its helper label takes the remaining 112px
		// of the 180px column, right-aligned, with an ellipsis for long values.
		int sorttabxstart = 30, sorttabwidth = 180, sortlabelwidth = 68;
		int sorttabynext = 10;

		Label lbSortingTitle = new Label();

		lbSortingTitle.Location = new Point(sorttabxstart, sorttabynext);
		lbSortingTitle.Height = labelheight;
		lbSortingTitle.Width = sortlabelwidth;
		lbSortingTitle.Text = "Title:";

		lbSortingTitleHelper.Location = new Point(sorttabxstart + sortlabelwidth, sorttabynext);
		lbSortingTitleHelper.ForeColor = MagicColour;
		lbSortingTitleHelper.Width = sorttabwidth - sortlabelwidth;
		lbSortingTitleHelper.Height = labelheight;
		// With UseMnemonic off, an ampersand in a tag value shows literally instead of becoming an
		// access-key underline.
		lbSortingTitleHelper.UseMnemonic = false;
		lbSortingTitleHelper.TextAlign = ContentAlignment.TopRight;
		lbSortingTitleHelper.AutoEllipsis = true;
		// The copy uses the label's Text, which stays the full value even when the label draws it
		// cut short with an ellipsis.
		lbSortingTitleHelper.DoubleClick += delegate(object s, EventArgs e)
		{ tbSortingTitle.Text = lbSortingTitleHelper.Text; };

		sorttabynext += labelheight + labelhalflinespacing;
		chSortingTitle.Location = new Point(sorttabxstart - 20, sorttabynext - 2);
		chSortingTitle.Width = 15;
		tbSortingTitle.Location = new Point(sorttabxstart, sorttabynext);
		tbSortingTitle.Width = sorttabwidth;
		sorttabynext += 30;

		Label lbSortingArtist = new Label();

		lbSortingArtist.Location = new Point(sorttabxstart, sorttabynext);
		lbSortingArtist.Height = labelheight;
		lbSortingArtist.Width = sortlabelwidth;
		lbSortingArtist.Text = "Artist:";

		lbSortingArtistHelper.Location = new Point(sorttabxstart + sortlabelwidth, sorttabynext);
		lbSortingArtistHelper.ForeColor = MagicColour;
		lbSortingArtistHelper.Width = sorttabwidth - sortlabelwidth;
		lbSortingArtistHelper.Height = labelheight;
		lbSortingArtistHelper.UseMnemonic = false;
		lbSortingArtistHelper.TextAlign = ContentAlignment.TopRight;
		lbSortingArtistHelper.AutoEllipsis = true;
		lbSortingArtistHelper.DoubleClick += delegate(object s, EventArgs e)
		{ tbSortingArtist.Text = lbSortingArtistHelper.Text; };

		sorttabynext += labelheight + labelhalflinespacing;
		chSortingArtist.Location = new Point(sorttabxstart - 20, sorttabynext - 2);
		chSortingArtist.Width = 15;
		tbSortingArtist.Location = new Point(sorttabxstart, sorttabynext);
		tbSortingArtist.Width = sorttabwidth;
		sorttabynext += 30;

		Label lbSortingAlbum = new Label();

		lbSortingAlbum.Location = new Point(sorttabxstart, sorttabynext);
		lbSortingAlbum.Height = labelheight;
		lbSortingAlbum.Width = sortlabelwidth;
		lbSortingAlbum.Text = "Album:";

		lbSortingAlbumHelper.Location = new Point(sorttabxstart + sortlabelwidth, sorttabynext);
		lbSortingAlbumHelper.ForeColor = MagicColour;
		lbSortingAlbumHelper.Width = sorttabwidth - sortlabelwidth;
		lbSortingAlbumHelper.Height = labelheight;
		lbSortingAlbumHelper.UseMnemonic = false;
		lbSortingAlbumHelper.TextAlign = ContentAlignment.TopRight;
		lbSortingAlbumHelper.AutoEllipsis = true;
		lbSortingAlbumHelper.DoubleClick += delegate(object s, EventArgs e)
		{ tbSortingAlbum.Text = lbSortingAlbumHelper.Text; };

		sorttabynext += labelheight + labelhalflinespacing;
		chSortingAlbum.Location = new Point(sorttabxstart - 20, sorttabynext - 2);
		chSortingAlbum.Width = 15;
		tbSortingAlbum.Location = new Point(sorttabxstart, sorttabynext);
		tbSortingAlbum.Width = sorttabwidth;
		sorttabynext += 30;

		Label lbSortingAlbumArtist = new Label();

		lbSortingAlbumArtist.Location = new Point(sorttabxstart, sorttabynext);
		lbSortingAlbumArtist.Height = labelheight;
		lbSortingAlbumArtist.Width = sortlabelwidth;
		lbSortingAlbumArtist.Text = "Album Artist:";

		lbSortingAlbumArtistHelper.Location = new Point(sorttabxstart + sortlabelwidth, sorttabynext);
		lbSortingAlbumArtistHelper.ForeColor = MagicColour;
		lbSortingAlbumArtistHelper.Width = sorttabwidth - sortlabelwidth;
		lbSortingAlbumArtistHelper.Height = labelheight;
		lbSortingAlbumArtistHelper.UseMnemonic = false;
		lbSortingAlbumArtistHelper.TextAlign = ContentAlignment.TopRight;
		lbSortingAlbumArtistHelper.AutoEllipsis = true;
		lbSortingAlbumArtistHelper.DoubleClick += delegate(object s, EventArgs e)
		{ tbSortingAlbumArtist.Text = lbSortingAlbumArtistHelper.Text; };

		sorttabynext += labelheight + labelhalflinespacing;
		chSortingAlbumArtist.Location = new Point(sorttabxstart - 20, sorttabynext - 2);
		chSortingAlbumArtist.Width = 15;
		tbSortingAlbumArtist.Location = new Point(sorttabxstart, sorttabynext);
		tbSortingAlbumArtist.Width = sorttabwidth;
		sorttabynext += 30;

		Label lbSortingComposer = new Label();

		lbSortingComposer.Location = new Point(sorttabxstart, sorttabynext);
		lbSortingComposer.Height = labelheight;
		lbSortingComposer.Width = sortlabelwidth;
		lbSortingComposer.Text = "Composer:";

		lbSortingComposerHelper.Location = new Point(sorttabxstart + sortlabelwidth, sorttabynext);
		lbSortingComposerHelper.ForeColor = MagicColour;
		lbSortingComposerHelper.Width = sorttabwidth - sortlabelwidth;
		lbSortingComposerHelper.Height = labelheight;
		lbSortingComposerHelper.UseMnemonic = false;
		lbSortingComposerHelper.TextAlign = ContentAlignment.TopRight;
		lbSortingComposerHelper.AutoEllipsis = true;
		lbSortingComposerHelper.DoubleClick += delegate(object s, EventArgs e)
		{ tbSortingComposer.Text = lbSortingComposerHelper.Text; };

		sorttabynext += labelheight + labelhalflinespacing;
		chSortingComposer.Location = new Point(sorttabxstart - 20, sorttabynext - 2);
		chSortingComposer.Width = 15;
		tbSortingComposer.Location = new Point(sorttabxstart, sorttabynext);
		tbSortingComposer.Width = sorttabwidth;



		// The art tick sits in the left 30px margin, which is why pArtPanel1 starts at x=30.
		chAlbumArt.Location = new Point(10, 10);
		chAlbumArt.Width = 15;

		pArtPanel1 = new Panel();
		pArtPanel1.Location = new Point(30, 0);
		// Both panels are given the whole form's size, larger than the tab page, and the page
		// simply clips them.
		pArtPanel1.Size = new Size(this.Width, this.Height);
		pArtPanel2 = new Panel();
		pArtPanel2.Size = new Size(this.Width, this.Height);
		pArtPanel2.Visible = false;

		buAlbumArtLoad = new Button();
		buAlbumArtLoad.Location = new Point(0, 10);
		buAlbumArtLoad.Size = new Size(100, 25);
		buAlbumArtLoad.Text = "Load from file";
		buAlbumArtLoad.Click += new EventHandler(buAlbumArtLoad_Click);

		buAlbumArtBrowse = new Button();
		buAlbumArtBrowse.Location = new Point(0, 40);
		buAlbumArtBrowse.Size = new Size(100, 25);
		buAlbumArtBrowse.Text = "Load from iPod";
		buAlbumArtBrowse.Click += new EventHandler(buAlbumArtBrowse_Click);

		lbAlbumArtFromID = new Label();
		lbAlbumArtFromID.Location = new Point(0, 70);
		lbAlbumArtFromID.Size = new Size(100, labelheight);
		lbAlbumArtFromID.Text = "Same as (ID):";
		tbAlbumArtFromID = new IntegerTextBox();
		tbAlbumArtFromID.Location = new Point(0, 70 + labelheight + 4);
		tbAlbumArtFromID.Size = new Size(45, 25);
		buAlbumArtFromID = new Button();
		buAlbumArtFromID.Location = new Point(50, 70 + labelheight + 2);
		buAlbumArtFromID.Size = new Size(50, 25);
		buAlbumArtFromID.Text = "Fetch";
		buAlbumArtFromID.Click += new EventHandler(buAlbumArtFromID_Click);

		buAlbumArtRemove = new Button();
		buAlbumArtRemove.Location = new Point(0, 132);
		buAlbumArtRemove.Size = new Size(100, 25);
		buAlbumArtRemove.Text = "Remove";
		buAlbumArtRemove.Click += new EventHandler(buAlbumArtRemove_Click);

		pbAlbumArt = new PictureBox();
		pbAlbumArt.Location = new Point(110, 10);
		pbAlbumArt.Size = new Size(225, 225);
		pbAlbumArt.BorderStyle = BorderStyle.FixedSingle;
		pbAlbumArt.SizeMode = PictureBoxSizeMode.StretchImage;

		// lvArtBrowser is listed here and again at the pArtPanel2 AddRange. A control has only one
		// parent, so the later call moves it into pArtPanel2, and it stays there.
		pArtPanel1.Controls.AddRange(new Control[] { 
			buAlbumArtLoad, buAlbumArtBrowse, 
			lvArtBrowser, 
			lbAlbumArtFromID, tbAlbumArtFromID, buAlbumArtFromID, 
			buAlbumArtRemove, pbAlbumArt 
		});

		// The list starts at x=140, leaving room on its left for the cancel button and the
		// directions label. Its height follows the tab control's client height minus 45.
		lvArtBrowser.Location = new Point(140, 10);
		lvArtBrowser.Size = new Size(318, this.tcTabs.ClientSize.Height - 45);
		lvArtBrowser.View = View.LargeIcon;
		lvArtBrowser.MultiSelect = false;
		lvArtBrowser.ShowItemToolTips = false;
		lvArtBrowser.DoubleClick += new EventHandler(lvArtBrowser_DoubleClick);

		buAlbumArtCancelBrowse = new Button();
		buAlbumArtCancelBrowse.Location = new Point(10, 10);
		buAlbumArtCancelBrowse.Size = new Size(120, 25);
		buAlbumArtCancelBrowse.Text = "Cancel Browsing";
		buAlbumArtCancelBrowse.Click += new EventHandler(buAlbumArtCancelBrowse_Click);

		lbArtBrowserDirections = new Label();
		lbArtBrowserDirections.Location = new Point(10, 40);
		lbArtBrowserDirections.Size = new Size(120, labelheight);
		lbArtBrowserDirections.TextAlign = ContentAlignment.MiddleCenter;
		lbArtBrowserDirections.Text = "Double-click to select";

		pArtPanel2.Controls.AddRange(new Control[] { 
			lvArtBrowser, 
			buAlbumArtCancelBrowse, lbArtBrowserDirections });



		int arcanetabxstart = 30, arcanetabwidth = 180;
		int arcanetabynext = 10;

		Label lbWarning = new Label();
		lbWarning.Location = new Point(arcanetabxstart, arcanetabynext);
		lbWarning.Height = labelheight;
		lbWarning.Width = 400;
		lbWarning.Text = "Warning: modify these values at your own peril.";

		// This skips two label heights below the warning: 10 + 15 * 2 + 1 = 41.
		arcanetabynext += labelhalffontheight * 2 + labelhalflinespacing;
		Label lbLocation = new Label();
		lbLocation.Location = new Point(arcanetabxstart, arcanetabynext);
		lbLocation.Height = labelheight;
		lbLocation.Text = "Location:";
		tbLocation = new STextBox();
		arcanetabynext += labelhalffontheight + labelhalflinespacing;
		tbLocation.Location = new Point(arcanetabxstart, arcanetabynext);
		tbLocation.Width = arcanetabwidth;
		arcanetabynext += 30;

		Label lbLength_ms = new Label();
		lbLength_ms.Location = new Point(arcanetabxstart, arcanetabynext);
		lbLength_ms.Height = labelheight;
		lbLength_ms.Text = "Length (ms):";
		tbLength_ms = new IntegerTextBox();
		arcanetabynext += labelhalffontheight + labelhalflinespacing;
		tbLength_ms.Location = new Point(arcanetabxstart, arcanetabynext);
		tbLength_ms.Width = arcanetabwidth / 2;

		// The volume column restarts at y=41 in the right-hand column at x=270, level with the
		// Location caption.
		arcanetabynext = 10 + labelhalffontheight * 2 + labelhalflinespacing;
		Label lbVolume = new Label();
		lbVolume.Location = new Point(mediatabxstart, arcanetabynext);
		lbVolume.Height = labelheight;
		lbVolume.Text = "Volume: (0)";
		arcanetabynext += labelhalffontheight + labelhalflinespacing;
		trbVolume = new TrackBar();
		// The arrow keys step by 1 and the page keys by 5. Both stay within -255 to 255.
		trbVolume.SetRange(-255, 255);
		trbVolume.LargeChange = 5;
		trbVolume.SmallChange = 1;
		trbVolume.TickStyle = TickStyle.Both;
		trbVolume.TickFrequency = 0;
		trbVolume.Location = new Point(mediatabxstart, arcanetabynext);
		trbVolume.Width = 120;
		trbVolume.Height = trbVolume.MinimumSize.Height;
		trbVolume.ValueChanged += new EventHandler(delegate(object s, EventArgs e)
		{
			// The caption follows every change, including the Zero button and the value
			// FillOutForm sets.
			lbVolume.Text = "Volume: (" + trbVolume.Value + ")";
		});
		buVolumeReset = new Button();
		buVolumeReset.Location = new Point(mediatabxstart + 125, arcanetabynext + 8);
		buVolumeReset.Size = new Size(55, 24);
		buVolumeReset.Text = "Zero";
		buVolumeReset.Click += new EventHandler(delegate(object s, EventArgs e)
		{ trbVolume.Value = 0; });



		#region Even more event handlers

		// Each tick only toggles its paired input. In batch mode ShowBatchEditDialog first
		// disables every input. FillOutForm then ticks the fields all tracks share, which fires
		// these handlers and re-enables exactly those boxes; CheckedChanged fires only when the
		// state actually changes.
		chTitle.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbTitle.Enabled = chTitle.Checked; });
		chArtist.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbArtist.Enabled = chArtist.Checked; });
		chAlbum.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbAlbum.Enabled = chAlbum.Checked; });
		chAlbumArtist.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbAlbumArtist.Enabled = chAlbumArtist.Checked; });
		chGenre.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbGenre.Enabled = chGenre.Checked; });
		chComposer.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbComposer.Enabled = chComposer.Checked; });
		chTrackNum.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbTrackNum.Enabled = chTrackNum.Checked; });
		chDiscNum.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbDiscNum.Enabled = chDiscNum.Checked; });
		chDate.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbDate.Enabled = chDate.Checked; });
		chMediaType.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { cbMediaType.Enabled = chMediaType.Checked; });

		chSortingTitle.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbSortingTitle.Enabled = chSortingTitle.Checked; });
		chSortingArtist.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbSortingArtist.Enabled = chSortingArtist.Checked; });
		chSortingAlbum.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbSortingAlbum.Enabled = chSortingAlbum.Checked; });
		chSortingAlbumArtist.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbSortingAlbumArtist.Enabled = chSortingAlbumArtist.Checked; });
		chSortingComposer.CheckedChanged += new EventHandler(delegate(object s, EventArgs e) { tbSortingComposer.Enabled = chSortingComposer.Checked; });

		// This handler returns at once outside batch mode, so in single-track modes the tick has
		// no effect.
		chAlbumArt.CheckedChanged += new EventHandler(chAlbumArt_CheckedChanged);



		#endregion

		pHeader.Controls.Add(tbHeader);

		// The tick boxes are deliberately left out of these page lists, so single-track dialogs
		// never show them.
		tcTabs.TabPages[0].Controls.AddRange(new Control[] { 
			lbTitle, tbTitle, lbArtist, tbArtist, 
			lbAlbum, tbAlbum, lbAlbumArtist, tbAlbumArtist, 
			lbComposer, tbComposer, lbGenre, tbGenre, 
			lbTrackNum, tbTrackNum, lbDiscNum, tbDiscNum, 
			lbDate, tbDate, lbMediaType, cbMediaType });

		tcTabs.TabPages[1].Controls.AddRange(new Control[] {
			lbSortingTitle, tbSortingTitle, lbSortingTitleHelper, 
			lbSortingArtist, tbSortingArtist, lbSortingArtistHelper, 
			lbSortingAlbum, tbSortingAlbum, lbSortingAlbumHelper,
			lbSortingAlbumArtist, tbSortingAlbumArtist, lbSortingAlbumArtistHelper,
			lbSortingComposer, tbSortingComposer, lbSortingComposerHelper });

		tcTabs.TabPages[2].Controls.AddRange(new Control[] { 
			pArtPanel1, pArtPanel2 });

		tcTabs.TabPages[3].Controls.AddRange(new Control[] { 
			lbWarning, lbLocation, tbLocation, lbLength_ms, tbLength_ms, 
			lbVolume, trbVolume, buVolumeReset
		});

		buSave = new Button();
		// Save and Cancel sit 35px above the bottom edge, 175px and 90px in from the right.
		buSave.Location = new Point(this.ClientSize.Width - 175, this.ClientSize.Height - 35);
		buSave.Click += new EventHandler(SaveClickHandler);
		buCancel = new Button();
		buCancel.Location = new Point(this.ClientSize.Width - 90, this.ClientSize.Height - 35);
		buCancel.Text = "Cancel";
		buCancel.Click += new EventHandler(CancelClickHandler);
		// Enter triggers Save and Escape triggers Cancel. Closing with the window button returns
		// Cancel from ShowDialog.
		this.AcceptButton = buSave;
		this.CancelButton = buCancel;

		this.Controls.AddRange(new Control[] { pHeader, tcTabs, buSave, buCancel });

		#endregion

		tcTabs.Select();
		this.ResumeLayout();
	}

	/// <summary>
	/// This sets Mode, Track and iPodDB before FillOutForm, which reads all three. It returns Yes
	/// after Update, No after Cancel, or whatever ShowDialog reports if the window is closed
	/// another way.
	/// </summary>
	public DialogResult ShowEditDialog(iPodTrackItem Item)
	{
		Mode = EditMode.Edit;
		Track = Item;
		iPodDB = Track.GetDB();

		// If the title is valid, the track contains valid tags, so put them in the form.
		if (Track.Title != null)
		{
			// The title reads "Editing Artist - Title", and the artist part is dropped when the
			// artist is null.
			this.Text = "Editing " + (Track.Artist != null ? Track.Artist + " - " : "") + Track.Title;
		}
		else // Otherwise, the track is missing tags, as in the case of iTunes U Podcasts, so use ambiguous titles.
		{
			// Without a title, the dialog falls back to the track's TrackID16, the same number
			// shown in the header.
			this.Text = "Editing Track ID " + Track.TrackID16;
		}

		buSave.Text = "Update";

		FillOutForm();
		return this.ShowDialog();
	}

	public DialogResult ShowAddDialog(iPodTrackItem Item)
	{
		Mode = EditMode.Add;
		Track = Item;
		iPodDB = Track.GetDB();

		// Add mode needs CopyFromFilename to be set. This keeps the text after the last backslash,
		// so "C:\Music\a.mp3" gives "a.mp3"; with no backslash, LastIndexOf returns -1 and the
		// whole string is kept.
		string filename = Track.CopyFromFilename.Substring(Track.CopyFromFilename.LastIndexOf('\\') + 1);

		if (Track.Title != null)
		{
			this.Text = "Adding " + (Track.Artist != null ? Track.Artist + " - " : "") + Track.Title;
		}
		else
		{
			this.Text = "Adding " + filename;
		}

		buSave.Text = "Add";

		FillOutForm();
		return this.ShowDialog();
	}

	/// <summary>
	/// A batch needs at least two tracks; with fewer it returns No without showing anything. Every
	/// track is assumed to belong to the first track's database.
	/// </summary>
	public DialogResult ShowBatchEditDialog(iPodTrackItem[] Items)
	{
		if (Items.Length < 2)
			return DialogResult.No;

		Mode = EditMode.BatchEdit;
		Tracks = Items;
		iPodDB = Tracks[0].GetDB();

		this.Text = "Editing " + Tracks.Length + " items";

		buSave.Text = "Update All";

		// Fields stay disabled until their checkboxes are ticked
		tbTitle.Enabled = false;
		tbArtist.Enabled = false;
		tbAlbum.Enabled = false;
		tbAlbumArtist.Enabled = false;
		tbGenre.Enabled = false;
		tbComposer.Enabled = false;
		tbTrackNum.Enabled = false;
		tbDiscNum.Enabled = false;
		tbDate.Enabled = false;
		cbMediaType.Enabled = false;
		tbSortingTitle.Enabled = false;
		tbSortingArtist.Enabled = false;
		tbSortingAlbum.Enabled = false;
		tbSortingAlbumArtist.Enabled = false;
		tbSortingComposer.Enabled = false;
		// The Arcane tab gets no tick boxes, so these controls stay disabled for the whole batch
		// session, and the batch save never writes location, length or volume.
		tbLocation.Enabled = false;
		tbLength_ms.Enabled = false;
		trbVolume.Enabled = false;
		buVolumeReset.Enabled = false;
		// The art controls are disabled as a group through their panel. chAlbumArt's handler
		// re-enables the panel when ticked.
		pArtPanel1.Enabled = false;

		// The ticks are placed on the pages only now, already positioned by the constructor, so
		// only batch dialogs show them.
		tcTabs.TabPages[0].Controls.AddRange(new Control[] { chTitle, chArtist, chAlbum, chAlbumArtist, chGenre, chComposer, 
			chTrackNum, chDiscNum, chDate, chMediaType });

		tcTabs.TabPages[1].Controls.AddRange(new Control[] { chSortingTitle, chSortingArtist, chSortingAlbum, 
			chSortingAlbumArtist, chSortingComposer });

		// The art tick goes on the page itself, outside the panel it controls, so it stays
		// clickable while the panel is disabled.
		tcTabs.TabPages[2].Controls.Add(chAlbumArt);

		FillOutForm();
		return this.ShowDialog();
	}

	/// <summary>
	/// This copies data into the controls according to Mode: first the header text, then the
	/// fields. In batch mode a field is shown and ticked only when every track holds the same
	/// usable value.
	/// </summary>
	private void FillOutForm()
	{
		// The whole Artwork page is disabled, in every mode, when the database reports no artwork
		// support.
		if ((iPodDB != null) && (!iPodDB.HasArtwork))
			tcTabs.TabPages[2].Enabled = false;

		if (Mode == EditMode.Edit)
		{
			// The header shows the location (or a placeholder plus the source file), the size in
			// MB to two decimals, the length as minutes plus two-digit seconds, the bitrate when
			// nonzero, and the track ID. For example, 5242880 bytes gives "5.00 MB" and 245000 ms
			// gives 4 and 5000 / 1000 = 5, so "4m05s". The source-file line joins only the
			// placeholder branch of the conditional.
			tbHeader.Text =             (Track.Location != null ? Track.Location : "(Not yet located on iPod)" + 
				(Track.CopyFromFilename != null ? "\r\n" + Track.CopyFromFilename : "")) + "\r\n" +
				(Track.FileSize / 1024.0 / 1024.0).ToString("N2") + " MB / " + 
				Track.Length_ms / 60000u + "m" + (Track.Length_ms % 60000u / 1000u).ToString("00") + "s" +
				(Track.Bitrate != 0 ? " / " + Track.Bitrate + " kbps avg" : "") +  "\r\n" +
				"Track ID " + Track.TrackID16;
		}
		else if (Mode == EditMode.Add)
		{
			// The Add header uses the same size, length and bitrate arithmetic after the file
			// name. It has no location or ID, since neither exists yet.
			tbHeader.Text = Track.CopyFromFilename.Substring(Track.CopyFromFilename.LastIndexOf('\\') + 1) + "\r\n" +
				(Track.FileSize / 1024.0 / 1024.0).ToString("N2") + " MB / " + Track.Length_ms / 60000u + "m" +
				(Track.Length_ms % 60000u / 1000u).ToString("00") + "s" +
				(Track.Bitrate != 0 ? " / " + Track.Bitrate + " kbps avg" : "");
		}
		else if (Mode == EditMode.BatchEdit)
		{
			tbHeader.Text = "Batch editing: Only checked fields will be updated, " +
					"but those updates will be applied uniformly to every song in the list.";
		}

		// Both single-track modes fill every field from the one track, whether the value is empty
		// or not.
		if (Mode == EditMode.Edit || Mode == EditMode.Add)
		{
			tbTitle.Text = Track.Title;
			tbArtist.Text = Track.Artist;
			tbAlbum.Text = Track.Album;
			tbAlbumArtist.Text = Track.AlbumArtist;
			tbComposer.Text = Track.Composer;
			tbGenre.Text = Track.Genre;
			// Track and disc numbers are shown only when positive; zero leaves the box as the
			// constructor made it.
			if (Track.TrackNum > 0)
				tbTrackNum.Value = Track.TrackNum;
			if (Track.DiscNum > 0)
				tbDiscNum.Value = Track.DiscNum;
			// A ReleaseDate of MinValue shows as empty text; any other date shows its four-digit
			// year.
			tbDate.Text = DateTimeToString(Track.ReleaseDate);
			// An unknown media-type code falls back to index 0 through MediaTypeToArrayIndex. So
			// the combo always has a selection here, and saving writes that entry's code.
			cbMediaType.SelectedItem = cbMediaType.Items[MediaTypeToArrayIndex(Track.MediaType)];

			tbSortingTitle.Text = Track.SortingTitle;
			// The helper labels hold the tags as they were when the dialog opened. They don't
			// follow later edits in the General tab.
			lbSortingTitleHelper.Text = Track.Title;
			tbSortingArtist.Text = Track.SortingArtist;
			lbSortingArtistHelper.Text = Track.Artist;
			tbSortingAlbum.Text = Track.SortingAlbum;
			lbSortingAlbumHelper.Text = Track.Album;
			tbSortingAlbumArtist.Text = Track.SortingAlbumArtist;
			lbSortingAlbumArtistHelper.Text = Track.AlbumArtist;
			tbSortingComposer.Text = Track.SortingComposer;
			lbSortingComposerHelper.Text = Track.Composer;

			// A track without a location gets an empty, disabled box. Saving then leaves Location
			// untouched, because empty text isn't written.
			if (Track.Location != null)
				tbLocation.Text = Track.Location;
			else
				tbLocation.Enabled = false;

			// Remove starts disabled when there is no art. Each handler that puts an image into
			// the picture box enables it again.
			if (Track.AlbumArt != null)
				pbAlbumArt.Image = Track.AlbumArt;
			else
				buAlbumArtRemove.Enabled = false;

			// The length is cast to int for the box and back to uint on save.
			tbLength_ms.Value = (int)Track.Length_ms;
			trbVolume.Value = Track.Volume;
		}
		else if (Mode == EditMode.BatchEdit)
		{
			// Check whether stuff is shared by these tracks.

			bool allthesame;
			string firstitem;
			int firstitem_s;
			Bitmap firstitem_bmp;

			// Each block below follows one pattern: compare every track with the first and stop at
			// the first mismatch. The title comparison checks values only. The other string fields
			// also treat any null as a mismatch, so a field where some track has no value stays
			// unticked and empty.
			allthesame = true;
			firstitem = Tracks[0].Title;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.Title != firstitem) { allthesame = false; break; }
			chTitle.Checked = allthesame;
			if (allthesame)
			{
				tbTitle.Text = firstitem;
				// The matching helper label is filled only when the value is shared, so the
				// copy-on-double-click offers that shared value.
				lbSortingTitleHelper.Text = firstitem;
			}

			allthesame = true;
			firstitem = Tracks[0].Artist;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.Artist == null || trk.Artist != firstitem) { allthesame = false; break; }
			// Setting Checked raises CheckedChanged, which enables tbArtist when the artist is
			// shared.
			chArtist.Checked = allthesame;
			if (allthesame)
			{
				tbArtist.Text = firstitem;
				lbSortingArtistHelper.Text = firstitem;
			}

			allthesame = true;
			firstitem = Tracks[0].Album;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.Album == null || trk.Album != firstitem) { allthesame = false; break; }
			chAlbum.Checked = allthesame;
			if (allthesame)
			{
				tbAlbum.Text = firstitem;
				lbSortingAlbumHelper.Text = firstitem;
			}

			allthesame = true;
			firstitem = Tracks[0].AlbumArtist;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.AlbumArtist == null || trk.AlbumArtist != firstitem) { allthesame = false; break; }
			chAlbumArtist.Checked = allthesame;
			if (allthesame)
			{
				tbAlbumArtist.Text = firstitem;
				lbSortingAlbumArtistHelper.Text = firstitem;
			}

			allthesame = true;
			firstitem = Tracks[0].Composer;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.Composer == null || trk.Composer != firstitem) { allthesame = false; break; }
			chComposer.Checked = allthesame;
			if (allthesame)
			{
				tbComposer.Text = firstitem;
				lbSortingComposerHelper.Text = firstitem;
			}

			allthesame = true;
			firstitem = Tracks[0].Genre;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.Genre == null || trk.Genre != firstitem) { allthesame = false; break; }
			chGenre.Checked = allthesame;
			if (allthesame)
				tbGenre.Text = firstitem;

			allthesame = true;
			// Track numbers below 1 count as missing, so a first track with 0 fails against
			// itself. For example, 3, 3, 3 ticks the box and shows "3", while 3, 3, 0 leaves it
			// unticked and empty.
			firstitem_s = Tracks[0].TrackNum;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.TrackNum < 1 || trk.TrackNum != firstitem_s) { allthesame = false; break; }
			chTrackNum.Checked = allthesame;
			if (allthesame && firstitem_s > 0)
				tbTrackNum.Text = firstitem_s.ToString();

			allthesame = true;
			firstitem_s = Tracks[0].DiscNum;
			// A zero disc number on any track leaves the field unticked and the box empty.
			foreach (iPodTrackItem trk in Tracks)
				if (trk.DiscNum == 0 || trk.DiscNum != firstitem_s) { allthesame = false; break; }
			chDiscNum.Checked = allthesame;
			if (allthesame && firstitem_s > 0)
				tbDiscNum.Text = firstitem_s.ToString();

			DateTime firstitem_dt;
			allthesame = true;
			// A release date of MinValue on any track counts as missing. Otherwise, equal dates
			// show the shared year.
			firstitem_dt = Tracks[0].ReleaseDate;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.ReleaseDate == DateTime.MinValue || trk.ReleaseDate != firstitem_dt) { allthesame = false; break; }
			chDate.Checked = allthesame;
			if (allthesame)
				tbDate.Text = DateTimeToString(firstitem_dt);

			allthesame = true;
			// The media type has no missing value, so matching codes always tick. An unknown
			// shared code still selects entry 0, as in the single-track path.
			firstitem_s = (int)Tracks[0].MediaType;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.MediaType != firstitem_s) { allthesame = false; break; }
			chMediaType.Checked = allthesame;
			if (allthesame)
				cbMediaType.SelectedItem = cbMediaType.Items[MediaTypeToArrayIndex((uint)firstitem_s)];

			allthesame = true;
			// The sorting fields follow the null-rejecting pattern. The helper labels are not
			// touched here, since they mirror the plain tags filled above.
			firstitem = Tracks[0].SortingTitle;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.SortingTitle == null || trk.SortingTitle != firstitem) { allthesame = false; break; }
			chSortingTitle.Checked = allthesame;
			if (allthesame)
				tbSortingTitle.Text = firstitem;

			allthesame = true;
			firstitem = Tracks[0].SortingArtist;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.SortingArtist == null || trk.SortingArtist != firstitem) { allthesame = false; break; }
			chSortingArtist.Checked = allthesame;
			if (allthesame)
				tbSortingArtist.Text = firstitem;

			allthesame = true;
			firstitem = Tracks[0].SortingAlbum;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.SortingAlbum == null || trk.SortingAlbum != firstitem) { allthesame = false; break; }
			chSortingAlbum.Checked = allthesame;
			if (allthesame)
				tbSortingAlbum.Text = firstitem;

			allthesame = true;
			firstitem = Tracks[0].SortingAlbumArtist;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.SortingAlbumArtist == null || trk.SortingAlbumArtist != firstitem) { allthesame = false; break; }
			chSortingAlbumArtist.Checked = allthesame;
			if (allthesame)
				tbSortingAlbumArtist.Text = firstitem;

			allthesame = true;
			firstitem = Tracks[0].SortingComposer;
			foreach (iPodTrackItem trk in Tracks)
				if (trk.SortingComposer == null || trk.SortingComposer != firstitem) { allthesame = false; break; }
			chSortingComposer.Checked = allthesame;
			if (allthesame)
				tbSortingComposer.Text = firstitem;

			allthesame = true;
			// Art is compared by reference, so tracks share art only if they hold the very same
			// Bitmap object; equal-looking images in separate objects differ. A first track
			// without art leaves the tick off and the picture empty, whatever the others hold.
			firstitem_bmp = Tracks[0].AlbumArt;
			if (firstitem_bmp != null)
				foreach (iPodTrackItem trk in Tracks)
					if (trk.AlbumArt != firstitem_bmp) { allthesame = false; break; }
			// Ticking here fires chAlbumArt_CheckedChanged, which enables pArtPanel1 for the
			// shared image.
			chAlbumArt.Checked = (firstitem_bmp == null) ? false : allthesame;
			if (firstitem_bmp != null)
				if (allthesame)
					pbAlbumArt.Image = firstitem_bmp;
		}

		return;
	}

	/// <summary>
	/// The handler validates the year, writes the fields according to Mode, sets DialogResult to
	/// Yes and closes. A refused year returns before anything is written.
	/// </summary>
	private void SaveClickHandler(object sender, EventArgs e)
	{
		// An empty year is allowed and stored as DateTime.MinValue, which means "no date". Any
		// non-empty text must parse to a year from 1 to 9999, or the save is refused and the
		// dialog stays open. For example, "1999" becomes 1 Jan 1999, while "0", "-5", "10000" and
		// "abc" are rejected.
		if (tbDate.Text.Length > 0 && StringToDateTime(tbDate.Text) == DateTime.MinValue)
		{
			MessageBox.Show("Release year isn't valid.", Constants.ApplicationName,
				MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}

		// Both single-track modes write every field back, including untouched and empty ones.
		if (Mode == EditMode.Edit || Mode == EditMode.Add)
		{
			Track.Title = tbTitle.Text;
			Track.Artist = tbArtist.Text;
			Track.Album = tbAlbum.Text;
			Track.AlbumArtist = tbAlbumArtist.Text;
			Track.Composer = tbComposer.Text;
			Track.Genre = tbGenre.Text;
			Track.TrackNum = tbTrackNum.Value;
			Track.DiscNum = tbDiscNum.Value;
			Track.ReleaseDate = StringToDateTime(tbDate.Text);
			// The combo index maps back to a code through MediaTypes. In these modes FillOutForm
			// always selects an item, and DropDownList can't be cleared by typing, so the index is
			// valid.
			Track.MediaType = (uint)(((object[])(MediaTypes[cbMediaType.SelectedIndex]))[0]);

			Track.SortingTitle = tbSortingTitle.Text;
			Track.SortingArtist = tbSortingArtist.Text;
			Track.SortingAlbum = tbSortingAlbum.Text;
			Track.SortingAlbumArtist = tbSortingAlbumArtist.Text;
			Track.SortingComposer = tbSortingComposer.Text;

			// Empty location text keeps the track's existing value, which is the case for an
			// unlocated track whose box was disabled.
			if (!string.IsNullOrEmpty(tbLocation.Text))
				Track.Location = tbLocation.Text;
			Track.Length_ms = (uint)tbLength_ms.Value;
			Track.Volume = trbVolume.Value;
			// The picture box image becomes the track's art; a null image clears it.
			Track.AlbumArt = (Bitmap)pbAlbumArt.Image;

			// A bitmap loaded from a file joins the database's shared list once. One picked from
			// the browser or by ID is already there and isn't added twice. Once listed, the Remove
			// and replace handlers treat it as database-owned and won't dispose it.
			if (pbAlbumArt.Image != null)
				if (!iPodDB.AlbumArt.Contains((Bitmap)pbAlbumArt.Image))
				{
					iPodDB.AlbumArt.Add((Bitmap)pbAlbumArt.Image);
				}

		}
		else if (Mode == EditMode.BatchEdit)
		{
			// Only ticked fields are written, each with the same value for every track. Unticked
			// fields keep each track's own value.
			foreach (iPodTrackItem trk in Tracks)
			{
				if (chTitle.Checked) trk.Title = tbTitle.Text;
				if (chArtist.Checked) trk.Artist = tbArtist.Text;
				if (chAlbum.Checked) trk.Album = tbAlbum.Text;
				if (chAlbumArtist.Checked) trk.AlbumArtist = tbAlbumArtist.Text;
				if (chComposer.Checked) trk.Composer = tbComposer.Text;
				if (chGenre.Checked) trk.Genre = tbGenre.Text;
				if (chTrackNum.Checked) trk.TrackNum = tbTrackNum.Value;
				if (chDiscNum.Checked) trk.DiscNum = tbDiscNum.Value;
				// A ticked but empty year writes MinValue to every track, which clears their
				// dates.
				if (chDate.Checked) trk.ReleaseDate = StringToDateTime(tbDate.Text);
				// A ticked media type with no type chosen keeps each track's own.
				if (chMediaType.Checked && cbMediaType.SelectedIndex >= 0) trk.MediaType = (uint)(((object[])(MediaTypes[cbMediaType.SelectedIndex]))[0]);

				if (chSortingTitle.Checked) trk.SortingTitle = tbSortingTitle.Text;
				if (chSortingArtist.Checked) trk.SortingArtist = tbSortingArtist.Text;
				if (chSortingAlbum.Checked) trk.SortingAlbum = tbSortingAlbum.Text;
				if (chSortingAlbumArtist.Checked) trk.SortingAlbumArtist = tbSortingAlbumArtist.Text;
				if (chSortingComposer.Checked) trk.SortingComposer = tbSortingComposer.Text;

				// Ticked art with an empty picture box clears the art on all tracks.
				if (chAlbumArt.Checked) trk.AlbumArt = (Bitmap)pbAlbumArt.Image;
			}

			// The shared image is added to the database list once, after the loop, not once per
			// track.
			if (chAlbumArt.Checked && pbAlbumArt.Image != null)
				if (!iPodDB.AlbumArt.Contains((Bitmap)pbAlbumArt.Image))
				{
					iPodDB.AlbumArt.Add((Bitmap)pbAlbumArt.Image);
				}
		}

		// Yes is the success result the Show methods return to their caller.
		this.DialogResult = DialogResult.Yes;
		Close();
	}

	private void CancelClickHandler(object sender, EventArgs e)
	{
		// No is also what ShowBatchEditDialog returns when it refuses a batch, so callers read it
		// as "nothing changed".
		this.DialogResult = DialogResult.No;
		Close();
	}

	/// <summary>
	/// Only batch mode ties the art panel to the tick; Edit and Add modes keep the panel enabled.
	/// </summary>
	private void chAlbumArt_CheckedChanged(object sender, EventArgs e)
	{
		if (Mode != EditMode.BatchEdit)
			return;
		pArtPanel1.Enabled = chAlbumArt.Checked;
	}

	private void buAlbumArtLoad_Click(object sender, EventArgs e)
	{
		OpenFileDialog ofd = new OpenFileDialog();
		ofd.Title = "Find album art";
		// The filter offers common image types plus all files. Any file that fails to decode is
		// reported through the catch below.
		ofd.Filter = "Image files|*.bmp;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*";
		ofd.Multiselect = false;

		if (ofd.ShowDialog() == DialogResult.OK)
		{
			// The new bitmap is always square at the database's art size in 32 bits, whatever the
			// source image's size or format; it is reduced to RGB565 when the .ithmb is written.
			// DrawImage stretches the file to fill it, so a 600x400 picture loses its aspect ratio.
			Bitmap b = new Bitmap(iPodDB.ArtDimension, iPodDB.ArtDimension, PixelFormat.Format32bppArgb);
			try
			{
				// Any failure to open or decode the chosen file lands in the catch below. The
				// blank target bitmap is disposed there, so nothing half-built reaches the picture
				// box.
				// The source bitmap is only needed while drawing. It is released at once so the
				// file on disk is not held open for the dialog's lifetime.
				using (Bitmap b1 = new Bitmap(ofd.FileName))
				using (Graphics g = Graphics.FromImage(b))
					g.DrawImage(b1, 0, 0, iPodDB.ArtDimension, iPodDB.ArtDimension); // scale the image if req.
			}
			catch (Exception x)
			{
				MessageBox.Show("Couldn't use image file.\n" + x.Message);
				b.Dispose();
				return;
			}

			// The new bitmap is not in the database list until saved, so Remove or a later
			// replacement would dispose it.
			pbAlbumArt.Image = b;
			buAlbumArtRemove.Enabled = true;
		}
	}

	/// <summary>
	/// Browsing hides the art controls, shows the list of every database bitmap, and disables Save
	/// and the art tick. They come back only through a double-click choice or Cancel Browsing, so
	/// the dialog can't be saved mid-browse.
	/// </summary>
	private void buAlbumArtBrowse_Click(object sender, EventArgs e)
	{
		lvArtBrowser.Clear();
		pArtPanel1.Visible = false;
		pArtPanel2.Visible = true;
		buSave.Enabled = false;
		chAlbumArt.Enabled = false;

		// The list of the last browse holds copies of the art; they go with it.
		if (lvArtBrowser.LargeImageList != null)
			lvArtBrowser.LargeImageList.Dispose();
		ImageList ilLarger = new ImageList();
		ilLarger.ColorDepth = ColorDepth.Depth16Bit;
		// Thumbnails are 100x100 at 16-bit colour, whatever the stored art's size.
		ilLarger.ImageSize = new Size(100, 100);

		lvArtBrowser.LargeImageList = ilLarger;

		// ctr is the image index, and item i uses image i because both lists grow together. Tag
		// keeps the original database bitmap, so a selection returns that object rather than the
		// thumbnail.
		int ctr = 0;
		foreach (Bitmap b in iPodDB.AlbumArt)
		{
			ilLarger.Images.Add(b);
			lvArtBrowser.Items.Add("", ctr++);
			lvArtBrowser.Items[lvArtBrowser.Items.Count - 1].Tag = b;
		}
	}

	private void lvArtBrowser_DoubleClick(object sender, EventArgs e)
	{
		// A double-click with nothing selected is ignored, and the browser stays open.
		if (lvArtBrowser.SelectedItems.Count == 0)
			return;

		// The same ownership rule as in Remove: art loaded from a file is disposed as it is
		// replaced, but a shared database bitmap is left alone.
		if (pbAlbumArt.Image != null && !iPodDB.AlbumArt.Contains((Bitmap)pbAlbumArt.Image))
			pbAlbumArt.Image.Dispose();
		// The chosen database bitmap is shown directly. Because it is in the database list, Remove
		// won't dispose it and saving won't add it again.
		pbAlbumArt.Image = lvArtBrowser.SelectedItems[0].Tag as Bitmap;

		// This ends browsing the same way the cancel handler does, and also enables Remove because
		// an image is now shown.
		lvArtBrowser.Clear();
		pArtPanel1.Visible = true;
		pArtPanel2.Visible = false;
		buAlbumArtRemove.Enabled = true;
		buSave.Enabled = true;
		chAlbumArt.Enabled = true;
	}

	private void buAlbumArtRemove_Click(object sender, EventArgs e)
	{
		// With no image, there is nothing to remove.
		if (pbAlbumArt.Image == null)
			return;

		// Only dispose images that the database doesn't own, to prevent a double delete.
		if (!iPodDB.AlbumArt.Contains((Bitmap)pbAlbumArt.Image))
			pbAlbumArt.Image.Dispose(); 

		// Saving afterwards writes null art to the track, or to all tracks when the batch tick is
		// on.
		pbAlbumArt.Image = null;
		buAlbumArtRemove.Enabled = false;
	}

	private void buAlbumArtFromID_Click(object sender, EventArgs e)
	{
		// This looks up the first database track whose TrackID16 equals the typed value; List.Find
		// returns null when none matches.
		iPodTrackItem trk = iPodDB.Tracks.Find(
			(Item) => { return Item.TrackID16 == tbAlbumArtFromID.Value; } );
		if (trk == null)
		{
			MessageBox.Show("No track with ID " + tbAlbumArtFromID.Value + " found.", 
				Constants.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		// HasArt is checked before AlbumArt is read, so a track without art gives a message
		// instead of an empty picture.
		if (!trk.HasArt)
		{
			MessageBox.Show("Specified track has no artwork.",
				Constants.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}

		// The same ownership rule applies: only a bitmap outside the database list is disposed
		// before it is replaced.
		if (pbAlbumArt.Image != null)
			if (!iPodDB.AlbumArt.Contains((Bitmap)pbAlbumArt.Image))
				pbAlbumArt.Image.Dispose();

		pbAlbumArt.Image = trk.AlbumArt;
		buAlbumArtRemove.Enabled = true;
		// The ID box is cleared only after success, so a wrong ID stays in place to be corrected.
		tbAlbumArtFromID.Text = "";
	}

	private void buAlbumArtCancelBrowse_Click(object sender, EventArgs e)
	{
		// Cancelling restores the panels, Save and the art tick, but leaves the picture box as it
		// was.
		lvArtBrowser.Clear();
		pArtPanel1.Visible = true;
		pArtPanel2.Visible = false;
		buSave.Enabled = true;
		chAlbumArt.Enabled = true;
	}

	/// <summary>
	/// This is a linear search of MediaTypes for the code, returning 0 (the first entry) when none
	/// matches. For example, 2u gives 1, "Video", and 7u gives 0, "Audio".
	/// </summary>
	private static int MediaTypeToArrayIndex(uint nMediaType)
	{
		for (int i = 0; i < MediaTypes.Length; ++i)
			if ((uint)((object[])MediaTypes[i])[0] == nMediaType) 
				return i;

		return 0;
	}

	/// <summary>
	/// Only the year is kept and month and day are dropped, so 15 March 1999 gives "1999". D4 pads
	/// short years, so year 5 gives "0005".
	/// </summary>
	private static string DateTimeToString(DateTime DT)
	{
		if (DT == DateTime.MinValue)
			return string.Empty;
		return DT.Year.ToString("D4");
	}

	/// <summary>
	/// Text that is not a whole number from 1 to 9999 yields DateTime.MinValue, the same marker
	/// DateTimeToString turns back into empty text.
	/// </summary>
	private static DateTime StringToDateTime(string sDate)
	{
		int s;
		// Int32.TryParse accepts surrounding spaces and a leading sign, so " 1999 " and "+1999"
		// both become 1 January 1999.
		if (Int32.TryParse(sDate, out s))
			if (s > 0 && s <= DateTime.MaxValue.Year)
				return new DateTime(s, 1, 1);
		return DateTime.MinValue;
	}
}
