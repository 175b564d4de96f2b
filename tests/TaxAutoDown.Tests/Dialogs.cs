using System.Reflection;

namespace TaxAutoDown.Tests;

/// <summary>Answers the modal dialogs that a UI action opens, in order, from a timer on the UI thread.</summary>
internal static class Dialogs
{
    /// <summary>A message box's message, else the dialog's caption.</summary>
    public static string TextOf(Form f) =>
        f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string ?? f.Text;

    /// <summary>Runs action; each modal dialog it opens goes to the next handler, which closes it; one more fails.</summary>
    public static void Answer(Action action, params Action<Form>[] handlers)
    {
        var handled = new HashSet<Form>();
        var next = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && handled.Add(f)).ToList())
                if (next < handlers.Length) handlers[next++](f);
                else { next++; f.DialogResult = DialogResult.Cancel; }
        };
        timer.Start();
        action();
        PumpUntil(() => next >= handlers.Length);
        Assert.Equal(handlers.Length, next);
    }

    /// <summary>Closes a dialog with result, keeping its text.</summary>
    public static Action<Form> Reply(DialogResult result, List<string>? texts = null) =>
        f => { texts?.Add(TextOf(f)); f.DialogResult = result; };

    /// <summary>Processes UI messages until cond holds or the time runs out.</summary>
    public static bool PumpUntil(Func<bool> cond, int timeoutMs = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!cond() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return cond();
    }

    public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();
}
