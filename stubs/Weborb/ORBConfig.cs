// Stand-in for the messaging library that weborbee is built against: its configuration, read
// from weborb.config in the application's base directory. Only the logging section is known.
namespace Weborb.Config
{
    using System;
    using System.IO;
    using System.Xml;
    using Weborb.Util.Logging;

    public class ORBConfig
    {
        public ORBConfig( string[] sections )
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.Combine( directory, "weborb.config" );
            if( Array.IndexOf( sections, "logging" ) < 0 || !File.Exists( configPath ) )
                return;

            XmlDocument document = new XmlDocument();
            document.Load( configPath );
            XmlAttribute logFile = (XmlAttribute) document.SelectSingleNode( "/weborb/logging/@file" );

            // The log file's path is relative to the configuration's folder.
            if( logFile != null && logFile.Value.Length > 0 )
                Log.addLogger( "configlogger", new FileLogger( Path.Combine( directory, logFile.Value ) ) );
        }
    }
}
