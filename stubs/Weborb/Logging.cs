// Stand-in for the messaging library that weborbee is built against: its logging, which hands
// each entry to every registered logger.
namespace Weborb.Util.Logging
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface ILogger
    {
        void log( string message );
    }

    public class ConsoleLogger : ILogger
    {
        public void log( string message )
        {
            Console.WriteLine( message );
        }
    }

    /// <summary>
    /// Appends each entry as a line to a file.
    /// </summary>
    public class FileLogger : ILogger
    {
        string path;

        public FileLogger( string path )
        {
            this.path = path;
        }

        public void log( string message )
        {
            File.AppendAllText( path, message + Environment.NewLine );
        }
    }

    public static class Log
    {
        static Dictionary<string, ILogger> loggers = new Dictionary<string, ILogger>();

        public static void addLogger( string name, ILogger logger )
        {
            lock( loggers )
                loggers[ name ] = logger;
        }

        public static void log( string message )
        {
            lock( loggers )
                foreach( ILogger logger in loggers.Values )
                    logger.log( message );
        }
    }
}
