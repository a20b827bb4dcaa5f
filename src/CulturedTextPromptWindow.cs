/*
 * Shows a centred, fixed-size dialog asking for one line of text and hands the accepted text to
 * the caller's callback. The two click handlers and the close handler are kept in fields because
 * GUIEvent.Remove only takes away the same delegate instance that was added, so
 * HandleCloseComplete must remove exactly what the constructor attached.
 */
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;

namespace Cultured;

/// <summary>
/// Name prompt: the prompt label, a text box, OK (hands the typed text to onAccept, then closes)
/// and Cancel (closes; nothing is called).
/// </summary>
internal sealed class CulturedTextPromptWindow : Window
{
	private readonly TextBox textBox;
	private readonly Button okButton;
	private readonly Button cancelButton;
	private readonly ButtonClick okClick;
	private readonly ButtonClick cancelClick;
	private readonly OnCloseDelegate closeComplete;
	private readonly Action<string> onAccept;
	private bool disposed;

	public CulturedTextPromptWindow(string title, string prompt, Action<string> onAccepted)
		: base(
			title,
			DialogLayout.CentreX(DialogLayout.Scale(430)),
			DialogLayout.CentreY(DialogLayout.Scale(168)),
			DialogLayout.Scale(430),
			DialogLayout.Scale(168))
	{
		onAccept = onAccepted;

		GUIBase content = new GUIBase("cultured_textprompt_content").FillParent();
		// Passing true inserts the content panel as the window's first child, ahead of any gadgets
		// the base window already holds.
		AddChildGadget(content, true);

		content.AddChildGadget(new Label(prompt).PlaceDpi(16, 16, 392, 20));
		textBox = new TextBox { EnableDefaultContextMenu = true }.PlaceDpi(16, 42, 392, 26);
		content.AddChildGadget(textBox);

		okButton = new Button(default(eButtonFlags), "OK", 0, 0).PlaceDpi(232, 94, 84, 30);
		cancelButton = new Button(default(eButtonFlags), "Cancel", 0, 0).PlaceDpi(324, 94, 84, 30);
		okClick = OnOk;
		cancelClick = () => Close(eWindowCloseReason.UserClosed);
		okButton.OnButtonClick.DoEveryTime(okClick);
		cancelButton.OnButtonClick.DoEveryTime(cancelClick);
		content.AddChildGadget(okButton);
		content.AddChildGadget(cancelButton);

		closeComplete = HandleCloseComplete;
		OnCloseComplete.DoEveryTime(closeComplete);
	}

	private void OnOk()
	{
		// A null Text is passed on as an empty string. The callback runs before Close, so it sees
		// the prompt still open.
		onAccept(textBox.Text ?? "");
		Close(eWindowCloseReason.Accept);
	}

	private void HandleCloseComplete()
	{
		// Detaches each stored delegate once, however often the close event fires.
		if (disposed)
		{
			return;
		}
		disposed = true;
		okButton.OnButtonClick.Remove(okClick);
		cancelButton.OnButtonClick.Remove(cancelClick);
		OnCloseComplete.Remove(closeComplete);
	}
}
