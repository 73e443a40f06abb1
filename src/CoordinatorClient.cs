/*
 * Gives a program a lazily opened link to the coordinator service for subscribing to (application,
 * operation) pairs and sending messages to their subscribers. Each public call becomes a request
 * with a short command ("su", "un", "una", "sm") on one CoordinatorConnection, which Request opens
 * from the COORDINATOR_ADDRESS setting whenever there is none or the old one has closed. The
 * service's own requests come back through Received, which raises CoordinatorCommunicate and
 * returns the same data object as the answer, so changes made by handlers travel back to the
 * sender. CoordinatorServiceStateChanged reports true when a connection opens and false when it
 * closes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using static Microsystems.Service.Coordinator.CoordinatorService;

namespace Microsystems.Service.Coordinator
{
    public class CoordinatorClientDelegates
    {
        public delegate void CoordinatorCommunicationEvent(object sender, CoordinatorData e);
        public delegate void StatusBoleanChangedEvent(object sender, bool e);
    }

    public class CoordinatorClient
    {
        /// <summary>
        /// Null until the first request; a closed connection is replaced by the next request rather
        /// than reused.
        /// </summary>
        CoordinatorConnection _connection = null;

        public event CoordinatorClientDelegates.CoordinatorCommunicationEvent CoordinatorCommunicate;
        /// <summary>
        /// The false value is raised from the connection's close callback, so it can arrive on the
        /// read thread or on whichever thread called CloseCommunication.
        /// </summary>
        public event CoordinatorClientDelegates.StatusBoleanChangedEvent CoordinatorServiceStateChanged;

        // Returns false when the service can't be reached.
        public bool Subscribe(Application application, Operation operation)
        {
            try
            {
                // Both opening the connection and waiting for the answer can throw, so an
                // unreachable service and a connection lost mid-request are both caught here.
                Request("su", new CoordinatorData { TargetApplication = application, TargetOperation = operation });
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                return false;
            }
        }

        public void Unsubscribe(Application application, Operation operation)
        {
            // Unlike Subscribe, connection errors propagate to the caller.
            Request("un", new CoordinatorData { TargetApplication = application, TargetOperation = operation });
        }

        public void UnsubscribeAll()
        {
            // Sends no data; the service drops every subscription held by this connection.
            Request("una", null);
        }

        // The service hands the data to each subscriber of its target in turn and returns it with
        // what their handlers added.
        public void SendCoordinatorEvent(ref CoordinatorData coordinatorData)
        {
            // The ref argument is replaced by the object deserialized from the answer, not updated
            // in place.
            coordinatorData = Request("sm", coordinatorData);
        }

        public void CloseCommunication()
        {
            // Closing raises CoordinatorServiceStateChanged with false, and a later call opens a
            // new connection.
            if (_connection != null)
                _connection.Close();
        }

        // Opens the connection on first use, and again after it was lost or closed.
        CoordinatorData Request(string command, CoordinatorData coordinatorData)
        {
            if (_connection == null || _connection.Closed)
            {
                // For "localhost:7450" this gives ["localhost", "7450"], and the second part is
                // parsed as the port.
                string[] address = CoordinatorConnection.Address;
                // The TcpClient constructor connects at once and throws if nobody listens, leaving
                // _connection as it was.
                _connection = new CoordinatorConnection(new TcpClient(address[0], Convert.ToInt32(address[1])), Received, () => CoordinatorServiceStateChanged?.Invoke(this, false));
                // Raised before Start, so the true for a new connection comes before its read loop
                // can raise false.
                CoordinatorServiceStateChanged?.Invoke(this, true);
                _connection.Start();
            }
            return _connection.Request(command, coordinatorData);
        }

        CoordinatorData Received(string command, CoordinatorData coordinatorData)
        {
            // Runs on a thread-pool task started by the connection's read loop; handlers may
            // change coordinatorData, and the returned object is sent back as the answer.
            CoordinatorCommunicate?.Invoke(this, coordinatorData);
            return coordinatorData;
        }
    }
}
