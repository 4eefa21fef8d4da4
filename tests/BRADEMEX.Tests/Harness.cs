using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BRADEMEX;
using Ctrl_Profile;
using Modbus_Poll;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRADEMEX.Tests
{
    /// <summary>The unit stand-in of stubs/ on a socat pty, with its own copy of the register file.</summary>
    sealed class Unit : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Port, Regs;
        readonly Process script;

        public Unit(params string[] extraLines)
        {
            Regs = Path.GetTempFileName();
            File.WriteAllText(Regs, File.ReadAllText(Path.Combine(Root, "stubs/Unit/unit.regs")) + string.Join("\n", extraLines) + "\n");
            script = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs/start-unit.sh") + "\" \"" + Regs + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Port = script.StandardOutput.ReadLine();
        }

        /// <summary>Appends register lines (a later line wins); the stand-in reloads the whole file.</summary>
        public void Set(params string[] lines)
        {
            System.Threading.Thread.Sleep(20);
            File.AppendAllText(Regs, string.Join("\n", lines) + "\n");
            File.SetLastWriteTimeUtc(Regs, DateTime.UtcNow.AddSeconds(1));
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + script.Id).WaitForExit();
            script.WaitForExit(5000);
            File.Delete(Regs);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "run.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    static class App
    {
        public static string Ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRADEMEX.ini");

        /// <summary>A new main window as Program.Main makes it, with the link settings pointing at port.</summary>
        public static FormMain Start(string port, string ini = null)
        {
            modbus.Close();
            ctrl.portOpen = false;
            ctrl.unitTargetStationID = 1;
            ctrl.unitTargetStationID_Last = -1;
            ctrl.factoryModeEnabled = ctrl.factoryCalibDacEnabled = false;
            File.WriteAllText(Ini, ini ?? "portName=" + port + "\nportRate=9600\nportDataType=8-N-1\nstation=1\n");
            var f = new FormMain();
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>File > Open, as the user does it.</summary>
        public static FormMain Open(string port)
        {
            var f = Start(port);
            Get<ToolStripMenuItem>(f, "openToolStripMenuItem").PerformClick();
            Assert.True(ctrl.portOpen, modbus.modbusStatus);
            return f;
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
        }

        /// <summary>One display tick, as timerDisplay fires it.</summary>
        public static void Tick(FormMain f)
        {
            Call(f, "timerDisplay_Tick", null, EventArgs.Empty);
        }

        public static void Tab(FormMain f, int index)
        {
            Get<TabControl>(f, "tabControlMain").SelectedIndex = index;
            Application.DoEvents();
        }

        /// <summary>
        /// Runs action; each modal dialog of type T it opens is handed to onShown (which closes it)
        /// from a timer on this thread, as the user would answer it. Returns how many were seen.
        /// </summary>
        public static int WithDialog<T>(Action action, Action<T> onShown) where T : Form
        {
            int seen = 0;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (T d in Application.OpenForms.OfType<T>().Where(d => d.Modal).ToArray())
                {
                    seen++;
                    onShown(d);
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        /// <summary>The text of each UI05.AckBox that action shows; each is closed with OK.</summary>
        public static string Acks(Action action)
        {
            string texts = "";
            WithDialog<UI05.AckBox>(action, d =>
            {
                texts += string.Join(" ", d.Controls.OfType<Label>().Select(l => l.Text)) + "\n";
                d.Controls.OfType<Button>().First().PerformClick();
            });
            return texts;
        }

        /// <summary>Registers read through the program's link, at station (the target station when 0).</summary>
        public static ushort[] Regs(ushort reg, ushort count = 1, byte station = 0)
        {
            var v = new ushort[count];
            Assert.True(modbus.ReadUInt16(station == 0 ? ctrl.unitTargetStationID : station, reg, count, ref v), modbus.modbusStatus);
            return v;
        }

        /// <summary>When d is the form of one of Mono's file dialogs, types file into it and presses Open/Save.</summary>
        public static bool AnswerFile(Form d, string file)
        {
            var fd = d.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(d) as FileDialog;
            if (fd == null)
                return false;
            Func<string, object> field = n => typeof(FileDialog).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fd);
            ((ComboBox)field("fileNameComboBox")).Text = file;
            ((Button)field("openSaveButton")).PerformClick();
            return true;
        }

        /// <summary>Mono's file dialog gets file and Open; any other is closed and listed by its labels.</summary>
        public static string Dialogs(Action action, string file = null)
        {
            string seen = "";
            WithDialog<Form>(action, d =>
            {
                if (AnswerFile(d, file))
                    return;
                seen += d.GetType().Name + ": " + string.Join(" ", d.Controls.OfType<Label>().Select(l => l.Text)) + "\n";
                d.Close();
            });
            return seen;
        }

        public static void Click(object o, string button)
        {
            Get<Button>(o, button).PerformClick();
            Application.DoEvents();
        }
    }
}
