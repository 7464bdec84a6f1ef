/*
 * Application entry point. It attaches to the parent console, parses the command line into
 * CommandLineArgs, installs global exception handlers, then initializes AppInfrastructure and runs
 * MainForm until the form closes. The parsed flags are published through static Program properties
 * for the rest of the app. WinApi declares the kernel32 imports.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Belbeno.WinForms.Common;
using System.IO;

namespace AppNs
{
    static class Program
    {
        /// <summary>
        /// Set in Main from the parsed command line; only Program can assign them.
        /// </summary>
        public static bool IsDeveloperMode { get; private set; }
        public static bool IsSlaveProcess { get; private set; }
        public static bool IsSlaveInteractive { get; private set; }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main( string[] args )
        {
            // https://stackoverflow.com/questions/23743210/my-console-application-that-normally-opens-its-own-console-window-fails-to-boot
            WinApi.AttachConsole( WinApi.ATTACH_PARENT_PROCESS );
            // The AttachConsole call above lets this line and later Console output reach the
            // launching process's console, when that process has one.
            Console.WriteLine( "Redirect output" );

            CommandLineArgs parameters = CommandLineArgs.Prepare( args );
            if( parameters == null )
            {
                MessageBox.Show( "Неверные параметры командной строки" );
                return;
            }
            IsDeveloperMode = parameters.IsDeveloperMode;
            IsSlaveProcess = parameters.IsSlaveProcess;
            // Verbosity 0 lets Utils.ConsoleWriteLine calls at level 0 through and drops the
            // higher levels.
            Utils.ConsoleVerbosity = 0;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault( false );
            // Both handlers are wired before any form exists. CatchException sends UI-thread
            // exceptions to Application_ThreadException instead of ending the process, while
            // exceptions on other threads reach CurrentDomain_UnhandledException.
            Application.ThreadException += Application_ThreadException;
            Application.SetUnhandledExceptionMode( UnhandledExceptionMode.CatchException );
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            AppInfrastructure infrastructure = new AppInfrastructure();
            try
            {
                // Initialization runs inside the try, so an AbortException raised there ends
                // startup quietly and the finally block still disposes the infrastructure.
                infrastructure.Initialize( parameters );

                Application.Run( new MainForm() );
            }
            catch( AbortException )
            {
                // ignore
            }
            catch( Exception )
            {
                throw;
            }
            finally
            {
                // Runs after MainForm closes, after an AbortException, or while any other
                // exception propagates.
                infrastructure.Dispose();
            }
        }
        static void Application_ThreadException( object sender, System.Threading.ThreadExceptionEventArgs args )
        {
            // The console and the dialog get different formats of the exception, chosen by the
            // second ParseException argument. The application keeps running after the dialog is
            // closed.
            Console.WriteLine( ExceptionFns.ParseException( args.Exception, true ) ); // подстигает в случае вызова из Console-приложения (но может и задублироваться)
            MessageBox.Show( ExceptionFns.ParseException( args.Exception, false ), "Thread Exception", MessageBoxButtons.OK, MessageBoxIcon.Error );
        }

        static void CurrentDomain_UnhandledException( object sender, UnhandledExceptionEventArgs args )
        {
            // If ExceptionObject is not an Exception, nothing is reported.
            if( args.ExceptionObject is Exception ex )
            {
                Console.WriteLine( ExceptionFns.ParseException( ex, true ) );
                MessageBox.Show( ExceptionFns.ParseException( ex, true ), "Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }
    }

    /// <summary>
    /// Holds the switch values and positional values of the command line. There are two positional
    /// layouts, and which one applies depends on whether the first positional argument is an
    /// underscore.
    /// </summary>
    class CommandLineArgs
    {
        /// <summary>
        /// Showing help does not stop startup, because the parsed object is returned either way.
        /// </summary>
        internal static CommandLineArgs Prepare( string[] args )
        {
            CommandLineArgs result = new CommandLineArgs();
            result.PrepareCore( args );
            if( result.IsHelp )
            {
                ShowHelp();
            }
            return result;
        }

        internal bool IsSlaveProcess { get; private set; }
        internal string MainServerInput { get; private set; }
        internal string BackupServerInput { get; private set; }
        internal string CfsUser { get; private set; }
        internal string CfsPassword { get; private set; }
        internal bool IsHelp { get; private set; }
        internal bool IsDeveloperMode { get; private set; }

        /// <summary>
        /// Null or empty args leave every property at its default. Each argument is trimmed, and
        /// one that starts with a slash is a switch that does not count as a position.
        /// </summary>
        void PrepareCore( string[] args )
        {
            if( args == null || args.Length == 0 )
            {
                return;
            }
            int n = 0;
            for( int i = 0; i < args.Length; i++ )
            {
                string arg = args[i].Trim();
                if( arg.StartsWith( "/" ) ) // /h /dev
                {
                    // Matching is by prefix and ignores case, so /DEV and /develop both set
                    // developer mode and /help sets help. Any other switch is ignored.
                    if( arg.StartsWith( "/dev", StringComparison.InvariantCultureIgnoreCase ) )
                        IsDeveloperMode = true;
                    else if( arg.StartsWith( "/h", StringComparison.InvariantCultureIgnoreCase ) )
                        IsHelp = true;
                    continue;
                }
                // n counts positional arguments only. Example: /dev srv u p gives MainServerInput
                // srv, CfsUser u and CfsPassword p.
                n++;
                if( n == 1 )
                {
                    if( arg == "_" )
                    {
                        IsSlaveProcess = true;
                    }
                    else
                    {
                        MainServerInput = arg;
                    }
                    continue;
                }

                // Child-process layout: _ main backup user password. Positions after the fifth are
                // ignored.
                if( IsSlaveProcess )
                {
                    switch( n )
                    {
                    case 2:
                        MainServerInput = arg;
                        break;
                    case 3:
                        BackupServerInput = arg;
                        break;
                    case 4:
                        CfsUser = arg;
                        break;
                    case 5:
                        CfsPassword = arg;
                        break;
                    }
                    continue;
                }
                // Normal layout: main user password. Any extra positions are ignored.
                switch( n )
                {
                case 2:
                    CfsUser = arg;
                    break;
                case 3:
                    CfsPassword = arg;
                    break;
                }
            }
        }

        static void ShowHelp()
        {
            // Element 0 of the process command line is the executable path, which is reduced here
            // to its bare name for the usage line.
            string exeName = Environment.GetCommandLineArgs()[0];
            exeName = Path.GetFileNameWithoutExtension( exeName );
            Console.WriteLine();
            Console.WriteLine( "Шаблон командной строки: {0} MainServerInput [user [password]]", exeName );
            Console.WriteLine();
            Console.WriteLine( "Форматы MainServerInput (пробелы запрещены):" );
            Console.WriteLine( "       Machine\\RBS,Machine\\TMS" );
            Console.WriteLine( "       Machine\\TMS" );
            Console.WriteLine( "       Machine" );
            Console.WriteLine();
            Console.WriteLine( "Примеры MainServerInput:" );
            Console.WriteLine( "       10.0.0.1\\RBS,10.0.0.1\\TMS" );
            Console.WriteLine( "       10.0.0.1\\TMS" );
            Console.WriteLine( "       10.0.0.1" );
            Console.WriteLine( "       ." );
            Console.WriteLine();
            Console.WriteLine( "Командная строка для вызова из родительского процесса:" );
            Console.WriteLine( " _ MainServerInput BackupServerInput user encryptedpassword" );
        }
    }

    /// <summary>
    /// P/Invoke declarations for kernel32. ATTACH_PARENT_PROCESS is the Win32 value that tells
    /// AttachConsole to use the parent process's console.
    /// </summary>
    public class WinApi
    {
        public const int ATTACH_PARENT_PROCESS = -1;

        [DllImport( "kernel32.dll" )]
        public static extern bool AttachConsole( int dwProcessId );

        /// <summary>
        /// SetLastError lets callers read the Win32 error code through Marshal.GetLastWin32Error
        /// after a false result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( "kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode )]
        public static extern bool CreateDirectory( string lpPathName, IntPtr lpSecurityAttributes );
    }
}
