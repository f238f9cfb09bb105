// Stand-in for the messaging library that weborbee is built against: a TCP server that accepts
// clients on its port, logs each one and closes it. It speaks no RTMP.
namespace Weborb.Messaging
{
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Weborb.Config;
    using Weborb.Util.Logging;

    public class RTMPServer
    {
        string name;
        int port;
        int backlog;
        TcpListener listener;
        Thread acceptThread;
        volatile bool running;

        public RTMPServer( string name, int port, int backlog, ORBConfig config )
        {
            this.name = name;
            this.port = port;
            this.backlog = backlog;
        }

        /// <summary>
        /// Returns once the port listens. The accepting thread is a foreground thread, so it keeps
        /// the process up until shutdown.
        /// </summary>
        public void start()
        {
            listener = new TcpListener( IPAddress.Any, port );
            listener.Start( backlog );
            Log.log( "RTMPServer " + name + " listens on port " + port );

            running = true;
            acceptThread = new Thread( acceptClients );
            acceptThread.Start();
        }

        /// <summary>
        /// The listener is closed only once the accepting thread has ended: under Mono, closing
        /// it beneath a blocked accept does not always wake that thread.
        /// </summary>
        public void shutdown()
        {
            running = false;
            acceptThread.Join();
            listener.Stop();
            Log.log( "RTMPServer " + name + " stopped" );
        }

        private void acceptClients()
        {
            while( running )
            {
                if( !listener.Pending() )
                {
                    Thread.Sleep( 100 );
                    continue;
                }
                using( TcpClient client = listener.AcceptTcpClient() )
                    Log.log( "RTMPServer " + name + ": client " + client.Client.RemoteEndPoint + " connected" );
            }
        }
    }
}
