/*
 * Starts the Windows Forms message loop on an STA thread and hands the unchanged command-line
 * arguments to UpdateForm until it closes.
 */
namespace BrasaLor
{
    using System;
    using System.Windows.Forms;

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateForm(args));
        }
    }
}
