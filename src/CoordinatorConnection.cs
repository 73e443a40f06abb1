/*
 * Carries requests and answers as lines of JSON over one TCP connection, in both directions, so
 * the client and the service use the same class. Request gives each outgoing message a new Id,
 * registers a TaskCompletionSource under it, writes the line and blocks until the background
 * thread started by Start finds the matching answer. Lines with a Command are requests from the
 * other side; they go to the handler on the thread pool, and its result is written back with the
 * same Id. Close fails every pending request with IOException and runs the closed callback once,
 * so the caller constructs the object, calls Start, then makes requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Microsystems.Service.Coordinator.CoordinatorService;

namespace Microsystems.Service.Coordinator
{
    // One line of JSON a message. A request carries a command; its answer carries the request's Id
    // and no command.
    public class CoordinatorMessage
    {
        /// <summary>
        /// Numbered per connection from 1; an answer echoes the Id of its request.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Null marks the message as an answer.
        /// </summary>
        public string Command { get; set; }
        public CoordinatorData Data { get; set; }
    }

    // A connection between a client and the coordinator service. Each side sends requests and
    // answers the other side's with what its handler returns.
    public class CoordinatorConnection
    {
        // COORDINATOR_ADDRESS is host:port.
        public static string[] Address
        {
            // The default applies only when the variable is unset.
            get { return (Environment.GetEnvironmentVariable("COORDINATOR_ADDRESS") ?? "localhost:7450").Split(':'); }
        }

        TcpClient _tcpClient;
        StreamReader _reader;
        StreamWriter _writer;
        /// <summary>
        /// Receives the command and data of each incoming request; its return value becomes the
        /// answer's Data.
        /// </summary>
        Func<string, CoordinatorData, CoordinatorData> _handler;
        /// <summary>
        /// Run once, by the first Close.
        /// </summary>
        Action _closed;
        /// <summary>
        /// Lock on this dictionary also guards Closed and _lastId.
        /// </summary>
        Dictionary<int, TaskCompletionSource<CoordinatorData>> _answers = new Dictionary<int, TaskCompletionSource<CoordinatorData>>();
        int _lastId = 0;

        public bool Closed { get; private set; }

        public CoordinatorConnection(TcpClient tcpClient, Func<string, CoordinatorData, CoordinatorData> handler, Action closed)
        {
            _tcpClient = tcpClient;
            _reader = new StreamReader(tcpClient.GetStream());
            // AutoFlush sends each line as soon as it is written, since nothing else flushes the
            // writer.
            _writer = new StreamWriter(tcpClient.GetStream()) { AutoFlush = true };
            _handler = handler;
            _closed = closed;
        }

        public void Start()
        {
            // A background thread does not keep the process running after the main thread ends.
            new Thread(Read) { IsBackground = true }.Start();
        }

        // Waits for the answer; throws IOException when the connection closes first.
        public CoordinatorData Request(string command, CoordinatorData coordinatorData)
        {
            // RunContinuationsAsynchronously keeps continuations from running inline while the
            // read thread holds the lock in SetResult.
            TaskCompletionSource<CoordinatorData> answer = new TaskCompletionSource<CoordinatorData>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (_answers)
            {
                // Checked under the same lock Close uses, so no request is registered after Close
                // has failed the pending ones and left it waiting forever.
                if (Closed)
                    throw new IOException("The connection is closed.");
                id = ++_lastId;
                _answers[id] = answer;
            }
            // The entry is registered before writing, so an answer that arrives before Write
            // returns still finds it.
            Write(new CoordinatorMessage { Id = id, Command = command, Data = coordinatorData });
            // Blocks the calling thread; an IOException set by Close is rethrown here.
            return answer.Task.GetAwaiter().GetResult();
        }

        void Write(CoordinatorMessage message)
        {
            // Answers from handler tasks and new requests share the writer, and the lock keeps
            // their lines from interleaving.
            lock (_writer)
                _writer.WriteLine(JsonSerializer.Serialize(message));
        }

        // Requests are handled off this thread, so that a handler may itself wait for an answer.
        void Read()
        {
            try
            {
                string line;
                // ReadLine returns null when the other side ends the stream.
                while ((line = _reader.ReadLine()) != null)
                {
                    CoordinatorMessage message = JsonSerializer.Deserialize<CoordinatorMessage>(line);
                    // An answer whose Id is no longer registered is dropped.
                    if (message.Command != null)
                        Task.Run(() => Write(new CoordinatorMessage { Id = message.Id, Data = _handler(message.Command, message.Data) }));
                    else
                        lock (_answers)
                            if (_answers.Remove(message.Id, out TaskCompletionSource<CoordinatorData> answer))
                                answer.SetResult(message.Data);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            Close();
        }

        public void Close()
        {
            lock (_answers)
            {
                // A second call, from Read or from a caller, returns here, so the callback runs at
                // most once.
                if (Closed)
                    return;
                Closed = true;
                foreach (TaskCompletionSource<CoordinatorData> answer in _answers.Values)
                    answer.SetException(new IOException("The connection is closed."));
                _answers.Clear();
            }
            // Closing the socket makes the read thread's ReadLine fail; Read then calls Close,
            // which returns at once.
            _tcpClient.Close();
            _closed();
        }
    }
}
