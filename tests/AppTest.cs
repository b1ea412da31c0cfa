using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELRINOR.Tests
{
    // Each test gets its own shared folder and install folder, and drives the app as Program
    // joins it: the main window, its buttons and menus, and answers to its dialogs.
    public abstract class AppTest : IDisposable
    {
        protected const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        protected readonly string Root, Local, Bin = Path.GetDirectoryName(typeof(AppTest).Assembly.Location);
        protected MainForm Form;
        protected readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        protected readonly List<string> Asked = new List<string>();
        // Runs as each dialog is seen, before it is answered.
        protected Action Asking;
        readonly Timer answerer = new Timer { Interval = 40 };
        readonly HashSet<Form> seen = new HashSet<Form>();

        protected AppTest()
        {
            Root = Temp(); Local = Temp();
            Environment.SetEnvironmentVariable("BELRINOR_ROOT", Root);
            Environment.SetEnvironmentVariable("BELRINOR_LOCAL", Local);
            Environment.SetEnvironmentVariable("BELRINOR_PAGE", null);
            TerminalScanner.ExtraFolders = new List<string>();
            Paths.Ensure();
            // Answers each modal dialog the app opens with the next queued result.
            answerer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f != Form && f.Modal && f.Visible && seen.Add(f))
                    {
                        var mb = f.GetType().GetField("msgbox_text", Any);
                        Asked.Add(mb != null ? (string)mb.GetValue(f) : string.Join("\n", All<Label>(f).Select(l => l.Text)));
                        if (Asking != null) Asking();
                        var answer = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.Cancel;
                        var owner = f.GetType().GetField("owner", Any);
                        if (owner != null && answer == DialogResult.OK) Folder(owner.GetValue(f));
                        else f.DialogResult = answer;
                    }
            };
            answerer.Start();
        }

        protected string PickedFolder;
        // The folder dialog takes the path as if the user had picked it in the tree.
        void Folder(object dialog)
        {
            dialog.GetType().GetField("selectedPath", Any).SetValue(dialog, PickedFolder);
            dialog.GetType().GetMethod("OnClickOKButton", Any).Invoke(dialog, new object[] { null, EventArgs.Empty });
        }

        public virtual void Dispose()
        {
            answerer.Stop(); answerer.Dispose();
            Shut();
        }

        // The window closes with its process in the app; here its timer has to stop too.
        protected void Shut()
        {
            if (Form == null) return;
            Field<Timer>("tick").Stop();
            Form.Dispose(); Form = null;
            Pump(50);
        }

        protected static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "belrinor-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        protected static string Common(string file) { return Path.Combine(Paths.Common, file); }

        // A status line as the EA writes it; set changes fields by index.
        protected static void Status(string login, string role, params object[] set)
        {
            var f = new[] { login, role, "Copying", "10000", "10000", "10000", "10000", "10000", "0", "0", "0", "0", "0",
                "MT5", "Srv-Demo", "Broker Ltd", "Name", "USD", "", "OK", "1.03", Environment.TickCount.ToString(), "", "0", "0", "0", "0", "0" };
            for (int i = 0; i < set.Length; i += 2) f[(int)set[i]] = Convert.ToString(set[i + 1], Util.Inv);
            File.WriteAllText(Common("status_" + login + ".txt"), string.Join("|", f));
        }

        protected static void Config(params string[] lines) { File.WriteAllText(Paths.Config, string.Join("\n", lines) + "\n"); }
        protected static string Acct(string login, string role, string master)
        {
            return new AccountCfg { Login = login, Role = role, Master = master }.ToLine();
        }

        protected MainForm Open()
        {
            Form = new MainForm();
            Form.Show();
            Pump(300);
            return Form;
        }

        protected static void Pump(int ms)
        {
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        }

        protected static void Until(Func<bool> done, int ms = 8000)
        {
            var w = Stopwatch.StartNew();
            while (!done()) { Assert.True(w.ElapsedMilliseconds < ms, "timed out"); Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        protected static IEnumerable<T> All<T>(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)(object)c;
                foreach (var x in All<T>(c)) yield return x;
            }
        }

        protected T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(Form); }

        protected void Nav(string key) { Click(All<NavItem>(Form).Single(n => (string)n.Tag == key)); Pump(100); }

        protected BButton Button(string text, Control root = null) { return All<BButton>(root ?? Form).First(b => b.Text == text && (root != null || b.Visible)); }

        protected static void Click(Control c) { typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty }); Pump(60); }

        protected void Press(string text, params DialogResult[] answers)
        {
            foreach (var a in answers) Answers.Enqueue(a);
            Click(Button(text));
        }

        protected static void MouseUp(Control c, Point p)
        {
            typeof(Control).GetMethod("OnMouseUp", Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
            Pump(60);
        }

        readonly HashSet<ToolStripDropDown> popups = new HashSet<ToolStripDropDown>();
        // The menu or popup that the app showed last.
        protected ToolStripDropDown Popup()
        {
            var list = (System.Collections.IList)typeof(ToolStripManager).GetField("toolstrips", Any).GetValue(null);
            return list.Cast<object>().Select(o => o is WeakReference ? ((WeakReference)o).Target : o)
                       .OfType<ToolStripDropDown>().First(t => t.Visible && !t.IsDisposed && !(t.OwnerItem is ToolStripMenuItem) && popups.Add(t));
        }

        protected void Menu(params string[] path)
        {
            var root = Popup();
            ToolStripItemCollection items = root.Items;
            ToolStripMenuItem it = null;
            foreach (string p in path) { it = items.OfType<ToolStripMenuItem>().FirstOrDefault(x => x.Text.StartsWith(p)); Assert.True(it != null, string.Join(" / ", items.Cast<ToolStripItem>().Select(x => x.Text))); items = it.DropDownItems; }
            it.PerformClick();
            root.Close();
            Pump(100);
        }

        protected static string Settings() { return File.Exists(Path.Combine(Paths.Logs, "settings.csv")) ? File.ReadAllText(Path.Combine(Paths.Logs, "settings.csv")) : ""; }

        protected static string[] Rows(DataGridView g)
        {
            return g.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToArray();
        }

        // The app's exe run as its own process, as a user starts it.
        protected Process Run(string args, Action<ProcessStartInfo> env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "GALBENO Trade Copier.exe") + "\" " + args)
                { UseShellExecute = false, WorkingDirectory = Root };
            if (env != null) env(psi);
            return Process.Start(psi);
        }
    }
}
