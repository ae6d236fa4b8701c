using System;
using System.IO;
using System.Windows.Forms;

namespace BELNONEX
{
    public static class Program
    {
        public static bool IsTest, ResumeUpdate;
        public static string ResumeProject = "";
        /// <summary>
        /// No arguments start the program. --self-test REPORT runs the self test, --update-worker
        /// PLAN installs a staged update, and --resume-update --data-root DIR --project FILE starts
        /// the program again in the session the update closed.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--self-test")
            {
                IsTest = true; int code = SelfTest.Run(args[1]);
                Console.Write(File.ReadAllText(args[1])); return code;
            }
            if (args.Length == 2 && args[0] == "--update-worker") return UpdateInstaller.RunWorker(args[1]);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--resume-update") ResumeUpdate = true;
                else if (args[i] == "--data-root" && i + 1 < args.Length) Store.Root = args[++i];
                else if (args[i] == "--project" && i + 1 < args.Length) ResumeProject = args[++i];
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            MainForm form;
            try { form = new MainForm(); }
            catch (IOException ex) { MessageBox.Show(ex.Message, "DjRUS", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            Application.Run(form); return 0;
        }
    }
}
