/*
 * Runs the built weborbee.exe under mono or mono-service as a child process and gathers its
 * standard output and error into a StringBuilder that the tests poll with waitFor until the
 * expected text, port or file shows up. Each test picks a free port, starts the process, makes its
 * checks and kills the process in finally, so a failed assertion does not leave it running. The
 * tests cover console logging, logging to the configured file, commands that print and exit, and
 * the service, which is stopped by signal and whose event log entries are read from a temporary
 * folder.
 */
namespace weborbee.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Starts the built weborbee.exe, copied beside this assembly, as a user would.
    /// </summary>
    public class WeborbeeTest
    {
        /// <summary>
        /// Used as the child's working directory, so the relative weborbee.exe resolves here and
        /// weborb.log is written here.
        /// </summary>
        static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Both streams deliver lines on background threads, so appends and text() lock the same
        /// builder. Redirection needs UseShellExecute off. A non-null eventLog points Mono's local
        /// event log store at that folder.
        /// </summary>
        static Process start( string file, string arguments, StringBuilder output, string eventLog = null )
        {
            ProcessStartInfo info = new ProcessStartInfo( file, arguments );
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            if( eventLog != null )
                info.EnvironmentVariables[ "MONO_EVENTLOG_TYPE" ] = "local:" + eventLog;

            Process process = Process.Start( info );
            DataReceivedEventHandler append = ( sender, e ) => { lock( output ) output.AppendLine( e.Data ); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 seconds. The condition is checked before the deadline,
        /// so a condition that already holds passes at once; after the deadline the assertion fails
        /// the test, naming what.
        /// </summary>
        static void waitFor( Func<bool> condition, string what )
        {
            DateTime deadline = DateTime.Now.AddSeconds( 20 );
            while( !condition() )
            {
                Assert.True( DateTime.Now < deadline, "timed out waiting for " + what );
                Thread.Sleep( 100 );
            }
        }

        static string text( StringBuilder output )
        {
            lock( output )
                return output.ToString();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a port, which is read back and then
        /// released for the program under test.
        /// </summary>
        static int freePort()
        {
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            int port = ( (IPEndPoint) listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A refused connection raises SocketException and gives false. The connection is closed at
        /// once, which is enough for the server to log the client.
        /// </summary>
        static bool connects( int port )
        {
            try
            {
                new TcpClient( "127.0.0.1", port ).Close();
                return true;
            }
            catch( SocketException )
            {
                return false;
            }
        }

        /// <summary>
        /// finally blocks also call this after the program has exited on its own, as in the theory
        /// cases.
        /// </summary>
        static void kill( Process process )
        {
            if( !process.HasExited )
                process.Kill();
        }

        [Fact]
        public void consoleServerLogsClientsToTheConsole()
        {
            int port = freePort();
            StringBuilder output = new StringBuilder();
            Process process = start( "mono", "weborbee.exe -port " + port, output );
            try
            {
                // Connecting before the listening line appears could be refused.
                waitFor( () => text( output ).Contains( "listens on port " + port ), "the listening line" );
                Assert.True( connects( port ) );
                // The server logs the client's remote endpoint, which begins with the loopback
                // address.
                waitFor( () => text( output ).Contains( "client 127.0.0.1" ), "the client's line" );
                Assert.Contains( "WebORB Enterprise Edition", text( output ) );
                Assert.False( process.HasExited );
            }
            finally
            {
                kill( process );
            }
        }

        [Fact]
        public void configLogSendsLogLinesToTheConfiguredFileOnly()
        {
            string logFile = Path.Combine( dir, "weborb.log" );
            // Removes a log from an earlier run, which could otherwise satisfy the waits below.
            File.Delete( logFile );
            int port = freePort();
            StringBuilder output = new StringBuilder();
            Process process = start( "mono", "weborbee.exe -useConfigLog -port " + port, output );
            try
            {
                waitFor( () => connects( port ), "the port" );
                waitFor( () => File.Exists( logFile ) && File.ReadAllText( logFile ).Contains( "client 127.0.0.1" ), "the client's line in weborb.log" );
                Assert.Contains( "listens on port " + port, File.ReadAllText( logFile ) );
                Assert.Contains( "WebORB Enterprise Edition", text( output ) );
                // The banner still reaches the console, but no RTMPServer line does, because those
                // lines go only to the file.
                Assert.DoesNotContain( "RTMPServer", text( output ) );
            }
            finally
            {
                kill( process );
            }
        }

        [Theory]
        [InlineData( "-port", "Missing port number", true )]
        [InlineData( "-port abc", "port number must be a numeric value", true )]
        [InlineData( "-help", "-help | ?", true )]
        [InlineData( "?", "-help | ?", true )]
        [InlineData( "-start -port {0}", "WebORB Enterprise Windows Service is not installed", false )]
        [InlineData( "-stop -port {0}", "WebORB Enterprise Windows Service is not installed", false )]
        [InlineData( "-uninstall -port {0}", "WebORB Enterprise Windows Service is not installed", false )]
        public void commandsPrintAndStartNoServer( string arguments, string expected, bool usage )
        {
            StringBuilder output = new StringBuilder();
            // Arguments without {0} pass through Format unchanged.
            Process process = start( "mono", "weborbee.exe " + string.Format( arguments, freePort() ), output );
            try
            {
                Assert.True( process.WaitForExit( 20000 ), "the program did not return" );
                // The untimed wait also lets the asynchronous output readers finish.
                process.WaitForExit();
                Assert.Contains( expected, text( output ) );
                // Usage text must appear in the first four cases and in none of the service
                // commands.
                Assert.Equal( usage, text( output ).Contains( "Usage:" ) );
                Assert.DoesNotContain( "listens", text( output ) );
            }
            finally
            {
                kill( process );
            }
        }

        [Fact]
        public void serviceStartsUnderMonoServiceAndStopsOnSigterm()
        {
            string temp = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            string lockFile = Path.Combine( temp, "weborbee.lock" );
            Directory.CreateDirectory( temp );
            int port = freePort();
            StringBuilder output = new StringBuilder();
            // --no-daemon keeps mono-service as this child, so WaitForExit follows it. -l names
            // the file that receives its process id. The non-numeric backlog triggers the warning
            // checked below.
            Process process = start( "mono-service", "--no-daemon -l:" + lockFile + " weborbee.exe -runservice -port " + port + " -backlog x", output, temp );
            try
            {
                waitFor( () => connects( port ), "the port" );
                waitFor( () => File.Exists( lockFile ), "the lock file" );
                // kill with no signal option sends SIGTERM to the id read from the lock file.
                Process.Start( "kill", File.ReadAllText( lockFile ).Trim() ).WaitForExit();
                Assert.True( process.WaitForExit( 20000 ), "the service did not stop" );
                // Once the service has stopped, the port must refuse connections.
                Assert.False( connects( port ) );

                StringBuilder entries = new StringBuilder();
                // The local event log writes its entries as files under the Application folder.
                foreach( string entry in Directory.GetFiles( Path.Combine( temp, "Application" ) ) )
                    entries.Append( File.ReadAllText( entry ) );
                Assert.Contains( "Backlog must be a numeric value. Will use default value 1500", entries.ToString() );
                Assert.Contains( "WebORB Enterprise Service Started", entries.ToString() );
                Assert.Contains( "WebORB Enterprise Service Stopped", entries.ToString() );
            }
            finally
            {
                kill( process );
                Directory.Delete( temp, true );
            }
        }
    }
}
