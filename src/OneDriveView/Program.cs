/*
 * With no arguments, Main shows Form1 as a Windows Forms window and returns 0. Otherwise it runs
 * ConsoleFunc.MainFunc on the arguments, blocks until it finishes, writes "done." and the result
 * to standard error, and returns that result as the exit code.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OneDriveView
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                return 0;
            }

            int ret = 0;
            // StartNew with an async lambda returns a task of a task; Unwrap makes Wait block
            // until MainFunc has completed, not only until its first await.
            Task.Factory.StartNew(async () =>
            {
                ret = await ConsoleFunc.MainFunc(args);
                Console.Error.WriteLine("done.");
            }).Unwrap().Wait();

            Console.Error.WriteLine(ret.ToString());

            return ret;
        }
    }
}
