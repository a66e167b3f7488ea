/*
 * Starts the main window and sends unhandled exceptions to one handler that logs them and asks the
 * user how to proceed. Main wraps startup in a try/catch, and safeMain hooks the UI-thread and
 * AppDomain exception events before running the form. Both paths end in handleUnhandledExceptions.
 */
using System;
using System.Windows.Forms;
using veltanex;
using System.Linq;
using System.Threading;


namespace daltavel
{
    // Diese Klasse startet das GUI (Hauptklasse)
    static class Program
    {

        [STAThread]
        static void Main(string[] args)
        {
            // Logging is set up first so that failures during startup can still be written.
            Logging.Init(true, false);
            try
            {
                safeMain(args);
            }
            catch (Exception ex)
            {
                handleUnhandledExceptions(ex);
            }
        }

        private static ThreadStart exitWithError = new ThreadStart(() =>
        {
            Environment.Exit(1);
        });

        private static void safeMain(String[] args)
        {
            // CatchException sends UI-thread exceptions to Application.ThreadException instead of
            // ending the process. It has to be set before any form is created, so it comes ahead
            // of Application.Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Test mode comes from the environment check or a /test argument, and a /starthidden
            // argument is passed on to the form.
            bool isTest = Veltanex.IsTestEnv() || args.Contains("/test");
            Application.Run(new Main(isTest, args.Contains("/starthidden")));
        }

        private static void handleUnhandledExceptions(object exception) {
            // The AppDomain event supplies a plain object, so ex is null when a non-Exception was
            // thrown; the dialog then fails on ex.Message and the fallback below runs.
            Exception ex = exception as Exception;

            Logging.Init(true, false);
            Logging.Error("Unhandled-Exception", ex);
            try
            {
                DialogResult result = ShowThreadExceptionDialog(ex);
                // Abort exits with code 1, while Retry and Ignore both return and let the
                // application continue.
                if (result == DialogResult.Abort)
                    Environment.Exit(1);
            }
            catch {
                // If the dialog cannot be shown, a plain message is tried, and the process exits
                // with code 2 even if that also fails.
                try {
                    MessageBox.Show("Fatal Error", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    Environment.Exit(2);
                }
            }
        }



        // Creates the error message and displays it.
        private static DialogResult ShowThreadExceptionDialog(Exception ex)
        {
            string errorMsg = "Unhandled Exception:" + "\n" +
                              ex.Message + "\n" + ex.GetType();
            return MessageBox.Show(errorMsg, "Application Error",
                MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            handleUnhandledExceptions(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            handleUnhandledExceptions(e.ExceptionObject);

            // Whatever button was chosen, the process then exits with code 1 from a separate
            // thread that this handler waits on.
            Thread exitThread = new Thread(exitWithError);
            exitThread.Start();
            exitThread.Join();
        }
    }
}
