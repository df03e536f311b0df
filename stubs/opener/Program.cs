// Stand-in for Windows Explorer (explorer.exe) and the Control Panel (control.exe), which these
// machines lack. Laid in the program's working directory under both names, where Mono finds them,
// it shows which of the two was asked to open what (a small window that closes itself after ten
// seconds), and appends the same line to opened.log in the working directory.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string text = Path.GetFileName(Environment.GetCommandLineArgs()[0]) + " " + string.Join(" ", args);
        Console.WriteLine(text);
        File.AppendAllText("opened.log", text + Environment.NewLine);

        var form = new Form { Text = text, Size = new Size(520, 120), StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        var timer = new Timer { Interval = 10000 };
        timer.Tick += (s, e) => form.Close();
        timer.Start();
        Application.Run(form);
    }
}
