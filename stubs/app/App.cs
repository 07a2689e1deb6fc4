// Stand-in for the installed app, which is not part of this repo: one empty window titled
// with the app's name, open until closed, so a launch can be seen.
using System;
using System.Windows.Forms;

internal static class App
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "海鲜直播盾" });
    }
}
