using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using dorvetra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Blank iPods, test files, and the dialogs of the forms answered from their UI loop.
/// </summary>
static class Fixture
{
	public static string RepoRoot
	{
		get
		{
			string sDir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(sDir, "stubs", "make-ipod")))
				sDir = Path.GetDirectoryName(sDir.TrimEnd('/'));
			return sDir;
		}
	}

	/// <summary>
	/// Lays out a blank iPod in a new folder with stubs/make-ipod.
	/// </summary>
	public static string MakeIPod()
	{
		string sDir = Path.Combine(Path.GetTempPath(), "ipod-" + Guid.NewGuid().ToString("N"));
		ProcessStartInfo Start = new ProcessStartInfo("bash", "\"" + RepoRoot + "/stubs/make-ipod\" \"" + sDir + "\"");
		Start.UseShellExecute = false;
		Process.Start(Start).WaitForExit();
		return sDir;
	}

	public static string Data(string sName)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", sName);
	}

	/// <summary>
	/// Adds a file's track to the library as Add does, without its dialog.
	/// </summary>
	public static iPodTrackItem AddFile(iPodDatabase DB, string sName, string sTitle)
	{
		iPodTrackItem FileTrack;
		using (BinaryReader BR = new BinaryReader(File.OpenRead(Data(sName))))
			FileTrack = new iPodTrackItem(BR, DB, (int)(sName.EndsWith(".mp3") ? Source.FILE_MP3 : Source.FILE_M4A));
		iPodTrackItem Track = new iPodTrackItem(DB, FileTrack, Data(sName));
		Track.Title = sTitle;
		DB.AddTrack(Track);
		return Track;
	}

	/// <summary>
	/// A private control or field of a form.
	/// </summary>
	public static T Field<T>(object Owner, string sName)
	{
		return (T)Owner.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
	}

	/// <summary>
	/// Calls Answer on each form that opens from now on, once, from the UI loop, until disposed.
	/// </summary>
	public static IDisposable AnswerDialogs(Action<Form> Answer)
	{
		return new DialogAnswerer(Answer);
	}

	class DialogAnswerer : IDisposable
	{
		Action<Form> Answer;
		System.Collections.Generic.List<Form> Answered = new System.Collections.Generic.List<Form>();

		public DialogAnswerer(Action<Form> Act)
		{
			Answer = Act;
			// Only forms that open from now on are answered.
			foreach (Form F in Application.OpenForms)
				Answered.Add(F);
			Application.Idle += OnIdle;
		}

		void OnIdle(object sender, EventArgs e)
		{
			for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
			{
				Form F = Application.OpenForms[i];
				if (F.Visible && !Answered.Contains(F))
				{
					Answered.Add(F);
					Answer(F);
					return;
				}
			}
		}

		public void Dispose()
		{
			Application.Idle -= OnIdle;
		}
	}

	/// <summary>
	/// Walks a saved iTunesDB and checks that every chunk's total length agrees with the bytes:
	/// the file, each dataset, and each track, playlist and album record with its children.
	/// </summary>
	public static void CheckLengths(string sDrive)
	{
		byte[] by = File.ReadAllBytes(sDrive + "/iPod_Control/iTunes/iTunesDB");
		Assert.Equal("mhbd", Tag(by, 0));
		Assert.Equal((uint)by.Length, U32(by, 8));
		int nPos = (int)U32(by, 4);
		for (uint i = 0; i < U32(by, 20); i++)
		{
			Assert.Equal("mhsd", Tag(by, nPos));
			int nEnd = nPos + (int)U32(by, nPos + 8);
			int nList = nPos + (int)U32(by, nPos + 4);
			int nItem = nList + (int)U32(by, nList + 4);
			for (uint j = 0; j < U32(by, nList + 8); j++)
			{
				// Each record's children fill it to its total length.
				int nItemEnd = nItem + (int)U32(by, nItem + 8);
				int nChild = nItem + (int)U32(by, nItem + 4);
				uint nChildren = U32(by, nItem + 12);
				if (Tag(by, nItem) == "mhyp")
					nChildren += U32(by, nItem + 16);
				for (uint k = 0; k < nChildren; k++)
					nChild += (int)U32(by, nChild + 8);
				Assert.Equal(nItemEnd, nChild);
				nItem = nItemEnd;
			}
			Assert.Equal(nEnd, nItem);
			nPos = nEnd;
		}
		Assert.Equal(by.Length, nPos);
	}

	/// <summary>
	/// Replaces nRemove bytes at nAt with byInsert, and adds the change in size to each 32-bit
	/// length at the places given, which lie before nAt.
	/// </summary>
	public static byte[] Splice(byte[] by, int nAt, int nRemove, byte[] byInsert, params int[] nLengths)
	{
		byte[] byNew = new byte[by.Length - nRemove + byInsert.Length];
		Array.Copy(by, byNew, nAt);
		byInsert.CopyTo(byNew, nAt);
		Array.Copy(by, nAt + nRemove, byNew, nAt + byInsert.Length, by.Length - nAt - nRemove);
		foreach (int nPos in nLengths)
			BitConverter.GetBytes(U32(byNew, nPos) + (uint)(byInsert.Length - nRemove)).CopyTo(byNew, nPos);
		return byNew;
	}

	public static string Tag(byte[] by, int nPos)
	{
		return Encoding.ASCII.GetString(by, nPos, 4);
	}

	public static uint U32(byte[] by, int nPos)
	{
		return BitConverter.ToUInt32(by, nPos);
	}
}
