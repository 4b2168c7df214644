/*
 * Checks how FindDevicesForm searches disks and chooses among them: which disks it keeps, which
 * drive and ID it reports, and how its chooser answers a pick or Escape. The disks are written to
 * a temporary file that WMI_DISKS names, and the System.Management classes read that file as the
 * attached disks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class DeviceTests
{
	/// <summary>
	/// An iPod disk line whose last field, the drive folder, is empty, so each test appends its own
	/// folder.
	/// </summary>
	const string sApple = "Apple iPod USB Device|USBSTOR\\DISK&VEN_APPLE&PROD_IPOD&REV_1.62\\000A27001E5DA388F8&0|USB|FAT32|";

	/// <summary>
	/// Lists disks for the WMI stand-in and searches them as the main window does.
	/// </summary>
	static FindDevicesForm Search(params string[] sDisks)
	{
		string sList = Path.GetTempFileName();
		File.WriteAllLines(sList, sDisks);
		// With no disks the variable is cleared, so the searcher finds none and ChooseIPod answers
		// No.
		Environment.SetEnvironmentVariable("WMI_DISKS", sDisks.Length > 0 ? sList : null);
		FindDevicesForm fdf = new FindDevicesForm();
		BackgroundWorker bw = new BackgroundWorker();
		bw.WorkerReportsProgress = true;
		// The DoWork handler is called directly, not through RunWorkerAsync, so the search has
		// finished when it returns.
		fdf.GetIPodList(bw, new DoWorkEventArgs("open"));
		return fdf;
	}

	[Fact]
	public void FindsTheAppleDiskAndSkipsOthers()
	{
		Assert.Equal(DialogResult.No, Search().ChooseIPod());

		FindDevicesForm fdf = Search(
			"SanDisk Cruzer USB Device|USBSTOR\\DISK&VEN_SANDISK\\1234567890&0|USB|FAT32|/tmp/stick",
			sApple + "/tmp/ipod-one");

		Assert.Equal(DialogResult.Yes, fdf.ChooseIPod());
		Assert.Equal("/tmp/ipod-one", fdf.sDriveLetter);
		// The ID here is the part of the PNP device ID after its last backslash, without the
		// trailing "&0".
		Assert.Equal("000A27001E5DA388F8", fdf.sFirewireID);
	}

	[Fact]
	public void ChooserTakesTheChosenIPodAndEscapeCancels()
	{
		FindDevicesForm fdf = Search(sApple + "/tmp/ipod-b", sApple + "/tmp/ipod-a");
		using (Fixture.AnswerDialogs(F =>
		{
			ComboBox Choices = Fixture.Field<ComboBox>(F, "cbDriveChoices");
			// ipod-a comes first although it was listed second, so index 1 picks ipod-b.
			Assert.StartsWith("/tmp/ipod-a [", (string)Choices.Items[0]);
			Choices.SelectedIndex = 1;
			Fixture.Field<Button>(F, "buOK").PerformClick();
		}))
			Assert.Equal(DialogResult.Yes, fdf.ChooseIPod());
		Assert.Equal("/tmp/ipod-b", fdf.sDriveLetter);

		fdf = Search(sApple + "/tmp/ipod-b", sApple + "/tmp/ipod-a");
		// Escape is sent by invoking the form's private key handler through reflection.
		using (Fixture.AnswerDialogs(F => typeof(FindDevicesForm).GetMethod("iPodFindDevice_KeyDown",
			BindingFlags.NonPublic | BindingFlags.Instance).Invoke(F, new object[] { F, new KeyEventArgs(Keys.Escape) })))
			Assert.Equal(DialogResult.No, fdf.ChooseIPod());
		// Cancelling leaves no drive chosen.
		Assert.Null(fdf.sDriveLetter);
	}
}
