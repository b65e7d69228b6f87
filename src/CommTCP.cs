/*
 * Accepts IPv4 TCP connections and answers each newline-terminated UTF-8 request with text
 * produced by the config manager. The constructor binds the socket, Start runs Listen on its own
 * thread, and Listen hands every accepted socket to AddSocketThread, which starts a ProcessSocket
 * worker and records it in socket_threads. Workers share stop_request and socket_threads, and
 * GetResponse serializes their calls into the manager. Stop sets the flag, closes the listener so
 * the blocking Accept ends, then aborts the workers still registered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRIDALIN.JalviRel
{
    public class CommTCP
    {
        ConfigManager manager = null;

        public delegate void OnData(object sender, string request);
        public event OnData Data;

        /// <summary>
        /// Starts true and is cleared by Start; once Stop sets it again, the accept loop drops the
        /// next accepted socket and a worker closes its connection after its next completed
        /// receive.
        /// </summary>
        bool stop_request = true;
        string request;
        string response;

        Socket listener = null;

        Thread thread_listener = null;
        /// <summary>
        /// One entry per open connection. Every read or change locks the list itself, and a worker
        /// removes its own entry when it ends.
        /// </summary>
        List<Thread> socket_threads = new List<Thread>();
        
        object lock_response = new object();

        public CommTCP(ConfigManager manager, IPAddress local_address, ushort local_port)
        {
            this.manager = manager;
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(local_address, local_port));

            thread_listener = new Thread(Listen);
        }

        public string Request
        {
            get
            {
                return request;
            }
        }

        public string Response
        {
            set
            {
                response = value;
            }
        }

        public void Start()
        {
            stop_request = false;

          if (thread_listener != null)   thread_listener.Start();
        }

        public void Stop()
        {
            stop_request = true;
            listener.Close();
            
            // Takes one thread at a time under the lock and aborts it outside the lock, so the
            // lock is not held while a worker may be waiting for it; the loop ends when the list
            // is empty.
            while (true)
            {
                Thread thread;
                lock (socket_threads)
                {
                    if (socket_threads.Count == 0) break;
                    thread = socket_threads[0];
                    socket_threads.Remove(thread);
                }
                thread.Abort();
            }
        }

        private void Listen()
        {
            if (listener == null)   return;

            listener.Listen(100);

            // Начало слушания соединений
            Socket socket = null;
            
            // Program is suspended while waiting for an incoming connection.
            try
            {
                while (true)
                {
                    // Blocks until a client connects; when Stop closes the listener, Accept throws
                    // and the empty catch ends this thread.
                    socket = listener.Accept();
                    
                    if (stop_request)   break;

                    AddSocketThread(socket);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (listener != null && listener.Connected)
                {
                    listener.Shutdown(SocketShutdown.Both);
                    listener.Disconnect(true);
                    listener.Close();
                    listener = null;
                }
            }
        }

        private void AddSocketThread(Socket socket)
        {
            Thread thread = new Thread(ProcessSocket);

            SocketThreadParameters parameters = new SocketThreadParameters(socket_threads, thread, socket);
            lock (socket_threads) socket_threads.Add(thread);

            thread.Start(parameters);
        }

        private void ProcessSocket(object value)
        {
            int recieved = 0;

            // One request must fit in these 10000 bytes; index counts the filled bytes and carries
            // partial reads across Receive calls.
            byte[] buffer = new byte[10000];
            int index = 0;

            string request, response;

            SocketThreadParameters prms = (SocketThreadParameters)value;
            Socket socket = prms.Socket;
            
            try
            {
                // Timeout in milliseconds
                socket.ReceiveTimeout = 100;

                // Each pass of the outer loop handles one request and its reply on the same
                // connection. The 100 ms receive timeout makes Receive throw TimedOut, which the
                // inner catch swallows so the read retries.
                while (true)
                {
                    while (true)
                    {
                        try
                        {
                            recieved = socket.Receive(buffer, index, buffer.Length - index, SocketFlags.None);

                            // Zero bytes means the peer closed its side; socket is set to null so
                            // the outer loop exits too.
                            if (recieved == 0 || stop_request)
                            {
                                socket.Close(0);
                                socket = null;
                                break;
                            }

                            // A request is complete when its last byte is 0x0A. For example, reads
                            // of "AB" and then "C\n" give index 2 then 4, and buffer[3] is the
                            // line feed.
                            index += recieved;

                            // The return sequence
                            if (buffer[index - 1] == 0x0A)
                            {
                                break;
                            }
                        }
                        catch (SocketException ex)
                        {
                            // Only the receive timeout is ignored (TimedOut, or WouldBlock under Mono);
                            // any other error ends the connection in the outer catch.
                            if (ex.SocketErrorCode != SocketError.TimedOut && ex.SocketErrorCode != SocketError.WouldBlock) throw;
                        }
                    }

                    if (socket == null)
                    {
                        break;
                    }

                    // The whole request, line feed included, is decoded and answered in one Send;
                    // resetting index makes the next request start at the buffer's beginning.
                    request = Encoding.UTF8.GetString(buffer, 0, index);
                    response = GetResponse(request);

                    // Сформировать ответ
                    byte[] bytes = Encoding.UTF8.GetBytes(response);
                    socket.Send(bytes);

                    index = 0;
                }
            }
            catch (Exception)
            {
                // The socket is closed after a failed send, a broken receive or an abort by Stop.
                if (socket != null) socket.Close();
            }
            
            // Runs after a normal close or a caught error, taking this worker out of the shared
            // list under the same lock Stop uses.
            lock (prms.SocketThreads) prms.SocketThreads.Remove(prms.Thread);
        }
        
        private string GetResponse(string request)
        {
            // Only one worker at a time enters the manager, so manager.GetResponse need not handle
            // concurrent calls.
            lock (lock_response)
            {
                return manager.GetResponse(request);
            }
        }
    }
}
