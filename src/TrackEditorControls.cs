using System;
using System.Windows.Forms;

/* The modes and text boxes of TrackEditorForm. */

/// <summary>
/// What TrackEditorForm was opened for.
/// </summary>
enum EditMode
{
	Unset,
	Edit,
	Add,
	BatchEdit
}

/// <summary>
/// A text box for a string tag.
/// </summary>
class STextBox : TextBox
{
}

/// <summary>
/// A text box for a whole number; empty text, or text that is no number, reads 0.
/// </summary>
class IntegerTextBox : TextBox
{
	public int Value
	{
		get
		{
			int n;
			Int32.TryParse(Text, out n);
			return n;
		}
		set
		{
			Text = value.ToString();
		}
	}
}
