using Gecko;
using System;
using System.Windows.Forms;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Shows the page named on the command line in a browser whose videos get full-screen buttons.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var MainForm = new Form { Text = "FullscreenAPI example" };
            var Browser = new GeckoWebBrowser { Dock = DockStyle.Fill };
            MainForm.Controls.Add(Browser);
            new FullscreenAPI().Init(Browser);
            Browser.Navigate(args[0]);
            Application.Run(MainForm);
        }
    }
}
