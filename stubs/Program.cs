// Stand-in for the coordinator service, which is not part of this project. It keeps each connected
// client's subscriptions and hands each message, in turn, to the clients subscribed to its target.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsystems.Service.Coordinator;
using static Microsystems.Service.Coordinator.CoordinatorService;

namespace MicrosystemsCoordinatorServiceStub
{
    class Program
    {
        static HashSet<(CoordinatorConnection Connection, Application Application, Operation Operation)> _subscriptions = new HashSet<(CoordinatorConnection, Application, Operation)>();

        static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(CoordinatorConnection.Address[1]));
            listener.Start();
            Console.WriteLine("Coordinator service stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                CoordinatorConnection connection = null;
                // A client whose connection ends loses its subscriptions.
                connection = new CoordinatorConnection(listener.AcceptTcpClient(), (command, coordinatorData) => Handle(connection, command, coordinatorData), () => Handle(connection, "una", null));
                connection.Start();
            }
        }

        static CoordinatorData Handle(CoordinatorConnection connection, string command, CoordinatorData coordinatorData)
        {
            List<CoordinatorConnection> subscribers;
            lock (_subscriptions)
            {
                switch (command)
                {
                    case "su":
                        _subscriptions.Add((connection, coordinatorData.TargetApplication, coordinatorData.TargetOperation));
                        return coordinatorData;
                    case "un":
                        _subscriptions.Remove((connection, coordinatorData.TargetApplication, coordinatorData.TargetOperation));
                        return coordinatorData;
                    case "una":
                        _subscriptions.RemoveWhere(s => s.Connection == connection);
                        return coordinatorData;
                }
                subscribers = _subscriptions.Where(s => s.Application == coordinatorData.TargetApplication && s.Operation == coordinatorData.TargetOperation).Select(s => s.Connection).ToList();
            }
            // "sm": each subscriber gets the data as the one before it answered it.
            foreach (CoordinatorConnection subscriber in subscribers)
            {
                try
                {
                    coordinatorData = subscriber.Request("sm", coordinatorData);
                }
                catch (IOException)
                {
                    // A subscriber that went away before it answered is skipped.
                }
            }
            return coordinatorData;
        }
    }
}
