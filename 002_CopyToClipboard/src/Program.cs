/*
 * Places every command-line argument on the clipboard as a file drop list, so the files can be
 * pasted elsewhere, or shows usage when no arguments are given.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace CopyToClipboard
{
    static class Program
    {
        /// <summary>
        /// Clipboard calls require a single-threaded apartment, otherwise they throw
        /// ThreadStateException.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            StringCollection paths = new StringCollection();

            for (int i = 0; i < args.Length; i++)
            {
                paths.Add(args[i]);
            }

            if (paths.Count > 0)
            {
                Clipboard.SetFileDropList(paths);
            }
            else
            {
                MessageBox.Show("Usage: copytoclipboard.exe file ...");
            }
        }
    }
}
