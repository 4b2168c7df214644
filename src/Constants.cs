/*
 * Collects shared constants in one class: a placeholder sort string, a set of 32-bit unsigned tag
 * values, integer source codes, a two-value byte code, the application name and version, and a
 * WinForms progress bar style. Every member is a compile-time constant.
 */
using System;
using System.Windows.Forms;

class Constants{
	public const string UNKNOWN_SORT_STRING = "[UNKNOWN]";
	/// <summary>
	/// Each value is a uint named by four capital letters.
	/// </summary>
	public const uint MHBD = 0x6462686D;
	public const uint MHIP = 0x7069686D;
	public const uint MHIT = 0x7469686D;
	public const uint MHIA = 0x6169686D;
	public const uint MHYP = 0x7079686D;
	public const uint MHLT = 0x746C686D;
	public const uint MHLP = 0x706C686D;
	public const uint MHLA = 0x616C686D;
	public const uint MHSD = 0x6473686D;
	public const uint MHOD = 0x646F686D;
	public const uint MHFD = 0x6466686D;
	public const uint MHLI = 0x696C686D;
	public const uint MHLF = 0x666C686D;
	public const uint MHII = 0x6969686D;
	public const uint MHNI = 0x696E686D;
	public const uint MHIF = 0x6669686D;
	public const uint MHAF = 0x6661686D;
	public const uint BDHS = 0x73686462;
	public const uint HTHS = 0x73687468;
	public const uint RTHS = 0x73687472;
	public const uint HPHS = 0x73687068;
	public const uint LPHS = 0x7368706C;




	/// <summary>
	/// The source codes are plain ints from 0 to 4 with no gaps, not an enum, so the type does not
	/// limit a value to this range.
	/// </summary>
	public const int FromBuffer = 0;
	public const int FromMP3File = 1;
	public const int FromAppleFile = 2;
	public const int FromGenericAudioFile = 3;
	public const int FromGenericVideoFile = 4;

	/// <summary>
	/// CBR and VBR are byte codes 0 and 1.
	/// </summary>
	public const byte CBR = 0;
	public const byte VBR = 1;

	public const string ApplicationName = "dorveTra";
	public const string Version = "2.0";

	/// <summary>
	/// A const is allowed here because ProgressBarStyle is an enum.
	/// </summary>
	public const ProgressBarStyle PBStyle = ProgressBarStyle.Blocks;


}
