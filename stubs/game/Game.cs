// Stand-in for HOSPZU (PavilhaoCarmim-Win64-Shipping.exe), the game the launcher installs and
// starts: one window with its title and the launch ticket it was given. Like the real game it
// refuses to run without ELTAVAN_LAUNCH_TICKET and exits with code 78 then; closed, it exits with 0.
// ELTAVAN_STUB_GAME_SECONDS, when set, closes the window by itself after that many seconds.
using System;
using System.Drawing;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static int Main()
    {
        string ticket = Environment.GetEnvironmentVariable("ELTAVAN_LAUNCH_TICKET");
        if (string.IsNullOrEmpty(ticket)) return 78;
        var window = new Form { Text = "HOSPZU", ClientSize = new Size(640, 360), BackColor = Color.Black };
        window.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Text = "HOSPZU\n\nBilhete: " + ticket });
        int seconds;
        if (int.TryParse(Environment.GetEnvironmentVariable("ELTAVAN_STUB_GAME_SECONDS"), out seconds) && seconds > 0)
        {
            var timer = new Timer { Interval = seconds * 1000 };
            timer.Tick += delegate { window.Close(); };
            timer.Start();
        }
        Application.Run(window);
        return 0;
    }
}
