using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaRia.Tests;

// Runs WinForms code on an STA thread of its own, answering message boxes as they come up.
static class Ui
{
    public static readonly List<string> Messages = new List<string>(); // "caption: text" of each message box
    public static DialogResult Answer = DialogResult.No;
    public static Func<Form, bool> OnModal = _ => false; // a test's own handling of a modal form

    public static void Run(Action body)
    {
        Messages.Clear(); Answer = DialogResult.No; OnModal = _ => false;
        Exception error = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var answerer = new System.Windows.Forms.Timer { Interval = 50 };
            answerer.Tick += (_, __) => AnswerModals();
            answerer.Start();
            try { body(); } catch (Exception ex) { error = ex; }
            answerer.Dispose();
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Pump(Func<bool> until, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.Now > end) throw new TimeoutException("UI condition not met; messages: " + string.Join(" | ", Messages));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void AnswerModals()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
        {
            if (OnModal(f)) continue;
            var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
            if (text == null) continue;
            Messages.Add(f.Text + ": " + text);
            f.DialogResult = Answer;
        }
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(c => c != null);
}
