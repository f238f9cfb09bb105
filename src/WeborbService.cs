/*
 * Hosts the messaging server as a Windows service: the service control manager calls OnStart,
 * which reads -port and -backlog from the start arguments, loads the same configuration sections
 * as the console run and starts an RTMPServer kept in the server field, and OnStop shuts that
 * server down. Starts, stops and argument problems are written to the Windows event log.
 */
namespace weborbee
{
    using System;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    using Weborb.Messaging;


    using Weborb.Config;

    public class WeborbService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Created in OnStart and used by OnStop, so a stop relies on a completed start.
        /// </summary>
        RTMPServer server;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Defaults kept when an argument is missing or not numeric; fields so processArguments can
        /// overwrite them before the server is created.
        /// </summary>
        int port = 2037;
        int backlog = 1500;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name registered by WeborbServiceInstaller and used by the
        /// ServiceController calls in Program.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "WeborbService";
        }

        public WeborbService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The args are the start parameters supplied when the service is started, which
        /// processArguments reads before the server is built.
        /// </summary>
        protected override void OnStart( string[] args )
        {
            processArguments( args );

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
            server = new RTMPServer( "default", port, backlog, orbConfig );
            server.start();

            System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "WebORB Enterprise Service Started" );
        }

        protected override void OnStop()
        {
            server.shutdown();

            System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "WebORB Enterprise Service Stopped" );
        }

        /// <summary>
        /// Unlike the console parser, a bad value never aborts: it logs an event and keeps the
        /// default. The break leaves only the switch, so for "-port abc" the port stays 2037 and
        /// "abc" is then examined as a switch and matches nothing; unknown switches are ignored
        /// likewise.
        /// </summary>
        private void processArguments( string[] args )
        {
            if( args != null && args.Length > 0 )
            {
                for( int i = 0; i < args.Length; i++ )
                    switch( args[ i ] )
                    {
                        case "-port":
                            if( i + 1 >= args.Length )
                            {
                                System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "Missing port number. Will use default port 2037" );
                                break;
                            }
                            try
                            {
                                port = Int32.Parse( args[ i + 1 ] );
                            }
                            catch( Exception e )
                            {
                                System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "Port number must be a numeric value. Will use default port 2037" );
                                break;
                            }
                            i++;
                            break;
                        case "-backlog":
                            if( i + 1 >= args.Length )
                            {
                                System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "Missing backlog number. Will use default value 1500" );
                                break;
                            }
                            try
                            {
                                backlog = Int32.Parse( args[ i + 1 ] );
                            }
                            catch( Exception e )
                            {
                                System.Diagnostics.EventLog.WriteEntry( "WebORB Service", "Backlog must be a numeric value. Will use default value 1500" );
                                break;
                            }
                            i++;
                            break;
                    }
            }
        }
    }
}
