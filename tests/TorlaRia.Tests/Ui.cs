/*
 * Run queues each test body onto one background STA thread, which takes actions from a blocking
 * queue in order. Run then blocks the test thread until the body has finished and every open form
 * is disposed, and rethrows any failure. A 50 ms timer on that thread calls AnswerForms, which
 * lets OnForm handle a form first and otherwise records and answers message boxes. Pump keeps
 * messages flowing while a body waits for a condition, and the remaining helpers walk control and
 * menu trees.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaRia.Tests;

// Runs WinForms code on the one STA thread that all tests share (Mono marshals every
// WindowsFormsSynchronizationContext to the first UI thread), answering message boxes as they
// come up and keeping what the program writes to standard output.
static class Ui
{
    /// <summary>
    /// AnswerForms adds to this list on the UI thread, and test bodies read it on the same thread,
    /// so it needs no locking.
    /// </summary>
    public static readonly List<string> Messages = new List<string>(); // "caption: text" of each message box
    /// <summary>
    /// Run resets this to No, so prompts are declined unless a test sets Yes.
    /// </summary>
    public static DialogResult Answer = DialogResult.No;
    public static Func<Form, bool> OnForm = _ => false; // a test's own handling of an open form
    public static StringWriter Output = new StringWriter();
    /// <summary>
    /// Filled by Run from test threads and drained one action at a time by the UI thread for the
    /// life of the process.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
    private static DateTime _deadline;

    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The timer is created after the synchronization context is set, on the thread that
            // runs the bodies. Its Tick therefore fires inside Pump's DoEvents and inside any
            // modal loop the code under test enters.
            var answerer = new System.Windows.Forms.Timer { Interval = 50 };
            answerer.Tick += (_, __) => AnswerForms();
            answerer.Start();
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Messages.Clear(); Answer = DialogResult.No; OnForm = _ => false;
        // Past this deadline AnswerForms disposes every open form, ending a body stuck in a modal
        // loop.
        _deadline = DateTime.Now.AddSeconds(60);
        var console = Console.Out;
        // Each test gets a fresh writer for standard output, and the previous writer is restored
        // after the body.
        Console.SetOut(Output = new StringWriter());
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            Work.Add(() =>
            {
                try { body(); } catch (Exception ex) { error = ex; }
                // Forms are disposed after every body because all tests share one thread, and
                // leftover windows would otherwise meet the next test.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            });
            done.Wait();
        }
        Console.SetOut(console);
        // Capture and Throw keep the stack trace from the UI thread.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Must run on the UI thread. It polls the condition every 10 ms while processing messages, and
    /// after the limit, 15 s by default, it throws with the recorded messages and the text of each
    /// open form.
    /// </summary>
    public static void Pump(Func<bool> until, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.Now > end) throw new TimeoutException("UI condition not met; messages: " + string.Join(" | ", Messages)
                + "; forms: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(Texts)));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void AnswerForms()
    {
        if (DateTime.Now > _deadline) // a stuck test: end its loops
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
        {
            // True means the test has dealt with this form, so the default answering is skipped.
            if (OnForm(f)) continue;
            var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
            // Only forms carrying a non-null msgbox_text field are treated as message boxes. A box
            // whose DialogResult is already set is skipped, so each box is recorded once before
            // the answer closes it.
            if (text == null || f.DialogResult != DialogResult.None) continue;
            Messages.Add(f.Text + ": " + text);
            f.DialogResult = Answer;
        }
    }

    /// <summary>
    /// Depth-first and pre-order, covering nested controls but not the root itself.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control => All<T>(root).FirstOrDefault(match);

    // Types into an activation dialog's two fields and gives back its Activate button.
    public static Button Fill(Form form, string email, string secret)
    {
        // Assumes the first two text boxes in control order are the email field and then the
        // secret field. It returns the first button whose text starts with "Activate".
        var fields = All<TextBox>(form).ToList();
        fields[0].Text = email;
        fields[1].Text = secret;
        return Find<Button>(form, b => b.Text.StartsWith("Activate"));
    }

    /// <summary>
    /// Each control's text is followed by its children's texts, recursively, with everything joined
    /// by newlines.
    /// </summary>
    public static string Texts(Control root) => string.Join("\n", root.Controls.Cast<Control>().Select(c => c.Text + "\n" + Texts(c)));

    /// <summary>
    /// Searches top-level items and all drop-downs and matches by prefix, so "Inventory" also finds
    /// "Inventory  🔒".
    /// </summary>
    public static ToolStripMenuItem Menu(Form form, string text) => Items(form.MainMenuStrip.Items).First(i => i.Text.StartsWith(text));

    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Items(i.DropDownItems)));
}
