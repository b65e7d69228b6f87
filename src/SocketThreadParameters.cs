/*
 * Carries what one ProcessSocket worker needs, set once in the constructor and read-only
 * afterwards: the accepted socket, the worker's own Thread, and the shared list of live workers,
 * which the worker locks and removes its Thread from when it ends.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace PRIDALIN.JalviRel
{
    public class SocketThreadParameters
    {
        private List<Thread> socket_threads = null;
        private Thread thread = null;
        private Socket socket = null;

        public SocketThreadParameters(List<Thread> socket_threads, Thread thread, Socket socket)
        {
            this.socket_threads = socket_threads;
            this.thread = thread;
            this.socket = socket;
        }

        public List<Thread> SocketThreads
        {
            get
            {
                return this.socket_threads;
            }
        }

        public Thread Thread
        {
            get
            {
                return this.thread;
            }
        }

        public Socket Socket
        {
            get
            {
                return this.socket;
            }
        }
    }
}
