/*
 * Parses command-line switches and either manages the Windows service or runs the messaging server
 * in the console. Main scans every argument first: the service commands (-install, -uninstall,
 * -start, -stop, -runservice) clear startServer so the console server is skipped, while -port and
 * -useConfigLog only change how that server starts. All service commands address the service by
 * the name WeborbService, and isInstalled probes it by reading its status, so install, uninstall,
 * start and stop each check it before acting. When the service control manager launches the
 * executable with -runservice, control passes to WeborbService through ServiceBase.Run.
 */
namespace weborbee
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.IO;
    using System.Reflection;
    using Microsoft.Win32;
    using System.ServiceProcess;
    using Weborb.Messaging;

    using Weborb.Config;
    using Weborb.Util.Logging;

    class Program
    {
        /// <summary>
        /// Static so the argument loop in Main can overwrite it before the server is built; stays
        /// 2037 unless -port supplies a valid number.
        /// </summary>
        static int port = 2037;
        static void Main( string[] args )
        {
            // The outer catch turns any exception from service control, registry access,
            // configuration loading or server start into one console message, so Main returns
            // instead of crashing.
            try
            {
                bool useConfigLog = false;
                bool startServer = true;

                // Switches are handled left to right and may combine, e.g. "-port 3000
                // -useConfigLog" runs the console server on 3000 with configured logging, while
                // "-install -port 3000" installs and never starts the server because startServer
                // is already false.
                if( args != null && args.Length > 0 )
                {
                    for( int i = 0; i < args.Length; i++ )
                        switch( args[ i ] )
                        {
                        case "-install":
                            if( installWeborbService() )
                                Console.WriteLine( "WebORB Enterprise Windows Service has been installed" );
                            startServer = false;
                            break;

                        case "-uninstall":
                            if( uninstallWeborbService() )
                                Console.WriteLine( "WebORB Enterprise Windows Service has been uninstalled" );
                            startServer = false;
                            break;
                        
                        case "-start":
                            // Start is only requested when the service is neither start pending
                            // nor running; otherwise the state is just reported.
                            if( isInstalled() )
                            {
                                ServiceController ctl = new ServiceController( "WeborbService" );
                                if( ctl.Status != ServiceControllerStatus.StartPending && ctl.Status != ServiceControllerStatus.Running )
                                {
                                    ctl.Start();
                                    Console.WriteLine( "WebORB Enterprise Windows Service has been started" );
                                }
                                else
                                    Console.WriteLine( "WebORB Enterprise Windows Service is already running" );
                            }
                            else
                                Console.WriteLine( "WebORB Enterprise Windows Service is not installed" );
                            startServer = false;
                            break;


                        // This is the switch written into the service ImagePath by
                        // installWeborbService, so this branch runs when the service control
                        // manager launches the process; ServiceBase.Run blocks until the service
                        // stops.
                        case "-runservice":
                            startWeborbService( args );
                            startServer = false;
                            break;

                        case "-stop":
                            if( stopWeborbService() )
                                Console.WriteLine( "WebORB Enterprise Windows Service has been stopped" );
                            startServer = false;
                            break;

                        case "-useConfigLog":
                            useConfigLog = true;
                            break;

                        // The value after -port is consumed and skipped by i++ so it is not read
                        // as a switch. A missing or non-numeric value, e.g. "-port abc" making
                        // Int32.Parse throw, prints usage and returns at once, even if earlier
                        // switches have already acted.
                        case "-port":
                            if( i + 1 >= args.Length )
                            {
                                Console.WriteLine( "Missing port number" );
                                printUsage();
                                return;
                            }
                            try
                            {
                                port = Int32.Parse( args[ i + 1 ] );
                            }
                            catch( Exception e )
                            {
                                Console.WriteLine( "port number must be a numeric value" );
                                printUsage();
                                return;
                            }
                            i++;
                            break;

                        // Returning here ignores every switch after -help or ?.
                        case "-help":
                        case "?":
                            printUsage();
                            return;

                        }
                }

                // Arguments matching no case fall through the switch unchanged, so a mistyped
                // switch simply starts the console server.
                if( !startServer )
                return; // we processed one of the commands
               
                // by default use logging to the console
                if( !useConfigLog )
                {
                    Log.addLogger( "consolelogger", new ConsoleLogger() );
                }

                Console.WriteLine( "WebORB Enterprise Edition 3.2 Beta 4. (C) Tidewater Softworks, LLC 2003-2007\n" );
                Console.WriteLine( "\tuse weborbee -help to see all command line options\n" );

                // Configuration sections handed to ORBConfig; WeborbService.OnStart builds the
                // same list, so a section added here must also be added there for console and
                // service runs to behave alike.
                string[] sections = new string[]
                    {
                        "logging",
                        "activators",
                        "invokers",
                        "services",
                        "abstractClassMappings",
                        "customWriters",
                        "security",
                        "acl",
                        "serviceFactories",
                        "argumentFactories",
                        "protocols",
                        "classMappings",
                        "serialization"
                    };

                ORBConfig orbConfig = new ORBConfig( sections );
                // The backlog is fixed at 1500 in console mode; only the service accepts a
                // -backlog argument.
                RTMPServer server = new RTMPServer( "default", port, 1500, orbConfig );
                server.start();
            }
            catch( Exception e )
            {
                Console.WriteLine( "WebORB EE could not start due to exception - " + e );
            }
        }

        /// <summary>
        /// Reading Status for a service that does not exist throws, and any exception is mapped to
        /// false, so any failure to query the service, such as missing rights, also reads as not
        /// installed.
        /// </summary>
        static private bool isInstalled()
        {
            ServiceController ctl = new ServiceController( "WeborbService" );
            try
            {
                ServiceControllerStatus status = ctl.Status;
                return true;
            }
            catch( Exception e )
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses to run when the service exists, then runs WeborbServiceInstaller inside a
        /// TransactedInstaller, records a bin folder beside the executable in the registry and
        /// finally rewrites the service ImagePath. Registry writes under HKEY_LOCAL_MACHINE need
        /// administrator rights; failures propagate to the catch in Main.
        /// </summary>
        static private bool installWeborbService()
        {
            if( isInstalled() )
            {
                ServiceController ctl = new ServiceController( "WeborbService" );
                ServiceControllerStatus status = ctl.Status;

                Console.WriteLine( "WebORB Enterprise Windows Service is already installed" );
                return false;
            }

            TransactedInstaller transactedInstaller = new TransactedInstaller();
            WeborbServiceInstaller installer = new WeborbServiceInstaller();

            transactedInstaller.Installers.Add(installer);

            FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

            // For an executable at C:\app\weborbee.exe this gives C:\app\bin, which gets a
            // trailing separator further down.
            string target = Path.Combine(fileInfo.Directory.FullName, "bin");

            string weborbLocationArg = string.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location);

            string[] args = new string[] {
                weborbLocationArg
            };

            // The /assemblypath argument tells the service process installer which binary the new
            // service should launch.
            transactedInstaller.Context = new InstallContext("", args);

            // Transacted install: if any contained installer fails, the installers already run are
            // rolled back.
            transactedInstaller.Install(new Hashtable());         

            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey software = hklm.OpenSubKey("Software", true);
            RegistryKey companyKey = software.CreateSubKey("Midnight Coders");
            RegistryKey weborbKey = companyKey.CreateSubKey("WebORB");

            // Guarantees the stored path ends with a separator, e.g. C:\app\bin becomes
            // C:\app\bin\, so a file name can be appended directly.
            if (!target.EndsWith(Path.DirectorySeparatorChar.ToString()))
                target += Path.DirectorySeparatorChar;

            weborbKey.SetValue("WebORBPath", target);
            weborbKey.Close();
            companyKey.Close();
            software.Close();

            // This service key exists only after Install succeeded, which is why it is edited
            // afterwards.
            RegistryKey key = Registry.LocalMachine.
                OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WeborbService", true);
            // Quoting keeps a path with spaces as one token, and the added -runservice makes the
            // service control manager launch reach the -runservice branch of Main, e.g.
            // "C:\app\weborbee.exe" -runservice.
            key.SetValue("ImagePath", "\"" + Assembly.GetExecutingAssembly().Location + "\" -runservice");
            key.Close();

            return true;
        }

        /// <summary>
        /// Runs the same installer through Uninstall when the service exists; otherwise it reports
        /// that and returns false so Main prints no success message.
        /// </summary>
        static private bool uninstallWeborbService()
        {
            if (isInstalled())
            {
                ServiceController ctl = new ServiceController("WeborbService");
                ServiceControllerStatus status = ctl.Status; // this is done for assertion check

                TransactedInstaller transactedInstaller = new TransactedInstaller();
                WeborbServiceInstaller installer = new WeborbServiceInstaller();

                transactedInstaller.Installers.Add(installer);

                string weborbLocationArg = string.Format("/assemblypath={0}  /u", Assembly.GetExecutingAssembly().Location);

                string[] args = new string[] {
               weborbLocationArg
                };

                transactedInstaller.Context = new InstallContext("", args);

                transactedInstaller.Uninstall(null);

                return true;
            }
            else
            {
                Console.WriteLine("WebORB Enterprise Windows Service is not installed");
            }

            return false;
        }

        static private void startWeborbService( string[] args )
        {
            ServiceBase.Run( new WeborbService() );
        }
        /// <summary>
        /// Stop is only requested for a service in the Running state; a service that is stopped or
        /// still start pending is reported as not running and false is returned.
        /// </summary>
        static private bool stopWeborbService()
        {
            ServiceController ctl = new ServiceController( "WeborbService" );
            if( isInstalled() )
            {
                if( ctl.Status != ServiceControllerStatus.Running )
                {
                    Console.WriteLine( "WebORB Enterprise Windows Service is not running" );
                    return false;
                }
            }
            else
            {
                Console.WriteLine( "WebORB Enterprise Windows Service is not installed" );
                return false;
            }
            ctl.Stop();
            return true;
        }

        /// <summary>
        /// The -runservice and -backlog switches are not listed here.
        /// </summary>
        private static void printUsage()
        {
            Console.WriteLine( "WebORB Enterprise Edition 3.3 Beta 5. (C) Tidewater Softworks, LLC 2003-2007" );
            Console.WriteLine( "" );
            Console.WriteLine( "Usage:" );
            Console.WriteLine( "    -port [number]         - start server on the given port number (default 2037)" );
            Console.WriteLine( "    -useConfigLog          - do not log output to the command prompt, use" );
            Console.WriteLine( "                             configuration from weborb.config" );
            Console.WriteLine( "    -install               - install WebORB Enterprise as a Windows Service" );
            Console.WriteLine( "    -uninstall             - uninstall WebORB Enterprise Windows Service" );
            Console.WriteLine( "    -start                 - starts WebORB Enterprise Windows Service" );
            Console.WriteLine( "    -stop                  - stops WebORB Enterprise Windows Service" );
            Console.WriteLine( "    -help | ?              - print usage instructions" );
        }
    }
}
