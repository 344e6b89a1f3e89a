/*
 * Routes every confirmation, acknowledgement and three-way question through ConfirmDialog, or
 * through the Answering hook when it is set. Each method checks the hook first, so a test that
 * sets it gets the hook's answer and no window opens. Otherwise the dialog is shown modally and
 * its Answer is read after it closes.
 */
namespace BelveRo.App.Dialogs;

/// <summary>
/// The app's one dialog entrance. Errors, confirmations and yes/no questions
/// all ask through here, so the app answers in its own window.
///
/// The shape matches MessageBox (text, button captions) and returns the
/// bool? the call sites branch on.
///
/// Answering is the seam tests drive: when a test sets the hook, an ask is
/// answered by it and no window opens.
/// </summary>
public static class AppDialog
{
    /// <summary>
    /// Test hook: when set, an ask hands its text to this function and returns
    /// its answer instead of opening a window.
    /// </summary>
    internal static System.Func<string, bool?>? Answering { get; set; }

    /// <summary>
    /// A yes/no question. Returns true for OK and false for Cancel or for no
    /// answer at all. Without <paramref name="acceptByDefault"/>, Enter doesn't confirm.
    /// </summary>
    public static bool Confirm(
        string text, string confirm = "OK", string keep = "Cancel", bool warning = false, bool acceptByDefault = true)
    {
        if (Answering is { } answering)
        {
            return answering(text) ?? false;
        }

        var dialog = new ConfirmDialog(text, confirm, keep, null, warning);
        dialog.Primary.IsDefault = acceptByDefault;
        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so Answer is read only after the operator has
        // responded or dismissed it.
        return dialog.Answer ?? false;
    }

    /// <summary>
    /// One message the operator only acknowledges -- the same dialog, with
    /// its second button empty and its answer ignored.
    /// </summary>
    public static void Info(string text, string ok = "OK", bool warning = false)
    {
        if (Answering is { } answering)
        {
            // The hook's answer is thrown away, but the hook is still called so a test sees the
            // message text.
            answering(text);
            return;
        }

        new ConfirmDialog(text, ok, "", null, warning).ShowDialog();
    }

    /// <summary>
    /// A question with three answers: yes, no, or cancel. The caller branches
    /// on each, so this keeps the tri-state instead of folding cancel into a
    /// plain no.
    /// </summary>
    public static bool? Ask(string text, string yes, string no)
    {
        if (Answering is { } answering)
        {
            return answering(text);
        }

        var dialog = new ConfirmDialog(text, yes, no, "Cancel", false);
        dialog.ShowDialog();
        // Unlike Confirm, a null Answer is passed on rather than turned into false.
        return dialog.Answer;
    }
}
