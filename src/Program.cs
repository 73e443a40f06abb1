/*
 * A console host subscribes a coordinator client to application and operation pairs given on the
 * command line, then reads comma-separated commands until an empty line or end of input. The
 * client's two events are wired to static handlers first, so received messages and service state
 * changes are printed while commands run. The commands su, un, una and sm map to Subscribe,
 * Unsubscribe, UnsubscribeAll and SendCoordinatorEvent, and unknown commands are ignored. When the
 * loop ends, the client's communication is closed.
 */
using System;
using System.Collections.Generic;
using Microsystems.Service.Coordinator;

namespace MicrosystemsCoordinatorClientHost
{
    class Program
    {
        /// <summary>
        /// A single client instance is kept for the whole run, so every command and both event
        /// handlers act on the same connection.
        /// </summary>
        static CoordinatorClient _client = null;

        static void Main(string[] args)
        {
            _client = new CoordinatorClient();

            // The handlers are attached before any Subscribe call, so events the client raises
            // once subscribed already have a listener.
            _client.CoordinatorCommunicate += new CoordinatorClientDelegates.CoordinatorCommunicationEvent(CoordinatorClient_CoordinatorCommunicate);
            _client.CoordinatorServiceStateChanged += new CoordinatorClientDelegates.StatusBoleanChangedEvent(CoordinatorClient_CoordinatorServiceStateChanged);
            
            CoordinatorService.Application application;
            CoordinatorService.Operation operation;

            #region parse startup values
            // Each argument has the form "app,op". For example, "3,7" subscribes Application 3
            // with Operation 7. Parsing stops at the first failed subscription or exception, and
            // the remaining arguments are skipped.
            if (args.Length > 0)
                for (int i = 0; i < args.Length; i++)
                {
                    try
                    {
                        // An argument without a comma leaves s with one element, so reading s[1]
                        // throws and the catch ends startup parsing.
                        String[] s = args[i].Split(',');

                        // Convert.ToInt32 accepts any integer, and the cast to the enum does not
                        // check that the value is defined.
                        application = (CoordinatorService.Application)Convert.ToInt32(s[0]);
                        operation = (CoordinatorService.Operation)Convert.ToInt32(s[1]);

                        if (!_client.Subscribe(application, operation))
                            break;

                        Console.WriteLine(String.Format("Subscribed: Application -> {0}({1}) Operation -> {2}({3})", application.ToString(), (int)application, operation.ToString(), (int)operation));
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.Message);
                        break;
                    }
                }
            #endregion
            
            Console.WriteLine("Client started, Hit <Enter> to close , ? <Enter> for help");

            string inputString = Console.ReadLine();
            // Pressing Enter on an empty line ends the loop, and so does a null from ReadLine when
            // input ends.
            while (inputString != null && inputString.Length > 0)
            {
                string[] inputParts = inputString.Split(',');

                if (inputParts != null && inputParts.Length > 0)
                {
                    // Command names are matched case-insensitively, and input matching no case
                    // does nothing before the next line is read.
                    switch (inputParts[0].ToLower())
                    {
                        case "su":
                            // Only the first three parts are used, so extra parts after the
                            // operation are ignored.
                            if (inputParts.Length < 3)
                            {
                                Console.WriteLine("Subscribe format is: su,<int Application>,<int Operation>");
                                break;
                            }
                            try
                            {
                                // Unlike at startup, the result of Subscribe is not checked here,
                                // so a failed subscription is not reported.
                                _client.Subscribe((CoordinatorService.Application)Convert.ToInt32(inputParts[1]), (CoordinatorService.Operation)Convert.ToInt32(inputParts[2]));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error:" + ex.Message);
                                Console.WriteLine("Subscribe format is: su,<int Application>,<int Operation>");
                            }
                            break;
                        case "un":
                            if (inputParts.Length < 3)
                            {
                                Console.WriteLine("Unsubscribe format is: un,<int Application>,<int Operation>");
                                break;
                            }
                            try
                            {
                                _client.Unsubscribe((CoordinatorService.Application)Convert.ToInt32(inputParts[1]), (CoordinatorService.Operation)Convert.ToInt32(inputParts[2]));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error:" + ex.Message);
                                Console.WriteLine("Unsubscribe format is: un,<int Application>,<int Operation>");
                            }

                            break;
                        case "una":
                            try
                            {
                                _client.UnsubscribeAll();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error:" + ex.Message);
                                Console.WriteLine("Unsubscribe All format is: una");
                            }

                            break;
                        case "sm":
                            // Exactly four parts are required, so a message that contains a comma
                            // splits into more parts and is rejected. For example, "sm,1,2,hello"
                            // sends Data ["hello"].
                            if (inputParts.Length != 4)
                            {
                                Console.WriteLine("Send Message format is: sm,<int Application>,<int Operation>, <string message>");
                                break;
                            }
                            try
                            {
                                CoordinatorService.CoordinatorData coordinatorData = new CoordinatorService.CoordinatorData();
                                coordinatorData.TargetApplication = (CoordinatorService.Application)Convert.ToInt32(inputParts[1]);
                                coordinatorData.TargetOperation = (CoordinatorService.Operation)Convert.ToInt32(inputParts[2]);

                                // A new CoordinatorData may have no list, so one is created before
                                // the message is stored at index 0.
                                if (coordinatorData.Data == null)
                                    coordinatorData.Data = new List<string>();

                                coordinatorData.Data.Add(inputParts[3]);

                                // The data is passed by ref, so the call can replace it. The loop
                                // below prints only the entries after index 0, which skips the
                                // message that was sent. For example, a returned Data of
                                // ["hello","ok"] prints "ok" indented.
                                _client.SendCoordinatorEvent(ref coordinatorData);

                                for (int i = 1; i < coordinatorData.Data.Count; i++)
                                    Console.WriteLine("     " + coordinatorData.Data[i]);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error:" + ex.Message);
                                Console.WriteLine("Send Message format is: sm,<int Application>,<int Operation>, <string message>");
                            }
                            break;
                        case "?":
                            Console.WriteLine("Subscribe        su,<int Application>,<int Operation>");
                            Console.WriteLine("Unsubscribe      un,<int Application>,<int Operation>");
                            Console.WriteLine("UnsubscribeAll   una");
                            Console.WriteLine("Send Message     sm,<int Application>,<int Operation>, <string message>");
                            Console.WriteLine("");
                            Console.WriteLine("Client started, Hit <Enter> to close , ? <Enter> for help");
                            break;
                    }
                }
                inputString = Console.ReadLine();
            }

            // Communication is closed only after the command loop has exited.
            _client.CloseCommunication();
        }

        static void CoordinatorClient_CoordinatorServiceStateChanged(object sender, bool e)
        {
            // The flag e carries the new state of the coordinator service.
            Console.WriteLine("Host state changed to " + e);
        }   

        static void CoordinatorClient_CoordinatorCommunicate(object sender, CoordinatorService.CoordinatorData e)
        {
            // Only the first Data entry is shown, so an empty or null Data list makes this line
            // throw.
            Console.WriteLine("Received: " + e.Data[0]);
        }
    }
}
