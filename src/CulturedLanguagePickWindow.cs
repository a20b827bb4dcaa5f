/*
 * A window that lists caller-supplied language codes in a combo box, each shown through the
 * display function. OK passes the code at the selected index to onPick and then closes, while
 * Cancel closes without calling it. The handler delegates are stored so that HandleCloseComplete
 * can remove them once the close finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.GUI.Styles;

namespace Cultured;

internal sealed class CulturedLanguagePickWindow : Window
{
	private readonly ComboBox combo;
	/// <summary>
	/// These delegates are kept in fields so that the same instances can be passed to Remove later.
	/// </summary>
	private readonly InputValueChanged comboChanged;
	private readonly Button okButton;
	private readonly Button cancelButton;
	private readonly ButtonClick okClick;
	private readonly ButtonClick cancelClick;
	private readonly OnCloseDelegate closeComplete;
	private readonly IReadOnlyList<string> options;
	private readonly Func<string, string> display;
	private readonly Action<string> onPick;
	/// <summary>
	/// This starts at 0, so OK with no change picks the first code, which matches the initial
	/// display gadget.
	/// </summary>
	private int selected;
	/// <summary>
	/// This stops OnComboChanged from running again while it is already updating the combo.
	/// </summary>
	private bool inChange;
	private bool disposed;

	public CulturedLanguagePickWindow(
		string title,
		IReadOnlyList<string> optionCodes,
		Func<string, string> displayText,
		Action<string> onPicked)
		: base(
			title,
			DialogLayout.CentreX(DialogLayout.Scale(430)),
			DialogLayout.CentreY(DialogLayout.Scale(168)),
			DialogLayout.Scale(430),
			DialogLayout.Scale(168),
			(eWindowFlags)164086L,
			null)
	{
		options = optionCodes;
		display = displayText;
		onPick = onPicked;

		GUIBase content = new GUIBase("cultured_langpick_content").FillParent();
		AddChildGadget(content, true);

		content.AddChildGadget(new Label("Language:") { Left = Dpi(16), Top = Dpi(16), Width = Dpi(392), Height = Dpi(20), AutoEllipsis = true });
		combo = new ComboBox { StyleName = "combobox_panel", Left = Dpi(16), Top = Dpi(42), Width = Dpi(392), Height = Dpi(26) };
		content.AddChildGadget(combo);
		foreach (string code in options)
		{
			combo.AddItem(new Label(display(code)) { Height = Dpi(22), AutoEllipsis = true });
		}
		// If the list is empty, no display gadget is set, and OnOk skips onPick because 0 fails
		// the Count check.
		if (options.Count > 0)
		{
			Label disp = new Label(display(options[0])) { AutoEllipsis = true };
			combo.SetDisplayGadget(disp);
		}
		comboChanged = new InputValueChanged(OnComboChanged);
		combo.OnValueChanged.DoEveryTime(comboChanged);

		okButton = new Button(default(eButtonFlags), "OK", 0, 0).PlaceDpi(232, 94, 84, 30);
		cancelButton = new Button(default(eButtonFlags), "Cancel", 0, 0).PlaceDpi(324, 94, 84, 30);
		okClick = OnOk;
		cancelClick = () => Close((eWindowCloseReason)1);
		okButton.OnButtonClick.DoEveryTime(okClick);
		cancelButton.OnButtonClick.DoEveryTime(cancelClick);
		content.AddChildGadget(okButton);
		content.AddChildGadget(cancelButton);

		closeComplete = HandleCloseComplete;
		OnCloseComplete.DoEveryTime(closeComplete);
	}

	private static GUIMeasurement Dpi(int value)
	{
		return GUIMeasurement.DpiPixels(value);
	}

	/// <summary>
	/// The code argument is ignored, and the combo's selected index is mapped back through options
	/// instead.
	/// </summary>
	private void OnComboChanged(string code)
	{
		if (inChange)
		{
			return;
		}
		inChange = true;
		try
		{
			int ix = combo.GetSelectedItemIndex();
			// An index outside the list, such as -1, leaves both selected and the display
			// unchanged.
			if (ix >= 0 && ix < options.Count)
			{
				selected = ix;
				combo.SetDisplayGadget(new Label(display(options[ix])) { AutoEllipsis = true });
			}
		}
		finally
		{
			inChange = false;
		}
	}

	private void OnOk()
	{
		if (selected >= 0 && selected < options.Count)
		{
			onPick(options[selected]);
		}
		Close((eWindowCloseReason)1);
	}

	private void HandleCloseComplete()
	{
		// The disposed flag makes the handler removal run only once.
		if (disposed)
		{
			return;
		}
		disposed = true;
		combo.OnValueChanged.Remove(comboChanged);
		okButton.OnButtonClick.Remove(okClick);
		cancelButton.OnButtonClick.Remove(cancelClick);
		OnCloseComplete.Remove(closeComplete);
	}
}
