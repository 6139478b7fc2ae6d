using System;
using System.IO.Ports;
using Nordicsemi;

namespace masterEmulatorTester
{
    class Program
    {
        /// <summary>
        /// Last sequence counter seen, compared with the next one to detect gaps.
        /// </summary>
        private static byte packet_counter = 0;

        private static int lost_packets = 0;

        private static int received_packets = 0;

        private static bool first_run= true;

        /// <summary>
        /// Hex channel map text, replaced by the first argument.
        /// </summary>
        private static string channel_map = "1FFFFFFFFF";

        private static double connectionIntervalMs = 40.0;

        private static double connectionSearchTimeout= 15.0;
        private static byte tx_power = 0;

        static void Main(string[] args)
        {
 
            //Usage: channel_map connection_interval search_timeout tx_power
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: masterEmulatorTester channel_map connection_interval search_timeout tx_power");
                return;
            }
            channel_map = args[0];
            // Argument is a rate in connection events per second and is turned into an interval in
            // ms: 25 gives 1000/25 = 40 ms. An argument of 0 gives infinity.
            connectionIntervalMs = 1000 / Double.Parse(args[1]);
            connectionSearchTimeout = Double.Parse(args[2]);
            tx_power = byte.Parse(args[3]);

            MasterEmulator master = new MasterEmulator();

            master.LogMessage += master_LogMessage;

            master.DataReceived += master_DataReceived;
            master.Connected += master_Connected;
            master.Disconnected += master_Disconnected;

            //For keeping track of which device this is
            BtUuid serviceUUID = new BtUuid(0x1234, "0000000000001000800000805F9B34FB");
            PipeStore serviceStore = PipeStore.Remote;

            //Adding a service
            master.SetupAddService(serviceUUID, serviceStore);
            
            //For keeping track of which device this is
            BtUuid characteristicUUID = new BtUuid(0x2345);
            
            int numCharacteristicValueOctets = 1;   //Byte stream
            byte[] characteristicValue = new byte[0];

            //Adding a characteristic to the service
            master.SetupAddCharacteristicDefinition(
               characteristicUUID,
               numCharacteristicValueOctets,
               characteristicValue);

            //Adding a receiving pipe to the characteristic definition
            master.SetupAssignPipe(PipeType.Receive);

            //Opens channel
            master.Open("006RYE3E");





            //Status -- validation 
            Console.WriteLine(string.Format("IsOpen: {0}", master.IsOpen.ToString()));

            //Runs the master emulator (begins service from proxy/programmer devkit's perspective)
            master.Run();

            //Status -- validation 
            Console.WriteLine(string.Format("IsRunning: {0}", master.IsRunning.ToString()));

            //Prepare to scan for devices
            BtScanParameters scanParameters = new BtScanParameters();
            scanParameters.ScanIntervalMs = 10.0;
            scanParameters.ScanWindowMs = 10.0;

            //waiting for the start message
            Console.WriteLine("ready");
            bool started = WaitFor("start");

            //Set bluetooth address where you wish to connect
            //Replaced this scan with hardcoded address due to conflicts with app that does not seem to affect others
            String deviceAddress = "36E2313993F5";
            BtDeviceAddress deviceBtAddress = null;

            deviceBtAddress = new BtDeviceAddress(deviceAddress);
                
            // The address is set just above, so this branch runs unless standard input closed before "start".
            if (started && deviceBtAddress != null)    //Valid device address so we can work with it
            {
                BtConnectionParameters connectionParameters = new BtConnectionParameters();
                // Connection is first made at 7.5 ms and switched to the requested interval only
                // after discovery.
                connectionParameters.ConnectionIntervalMs = 7.5;
                connectionParameters.SlaveLatency = 0;

                // Search timeout argument is in seconds and becomes the supervision timeout in ms:
                // 15 gives 15000.
                connectionParameters.SupervisionTimeoutMs = connectionSearchTimeout * 1000;

                DateTime startConnectionTime = DateTime.Now;

                //Board and proxy get connected at this line of code
                master.Connect(deviceBtAddress, ConnectionMode.Direct, connectionParameters);

                // Check if connected
                Console.WriteLine(string.Format("IsConnected: {0}", master.IsConnected.ToString()));
                if (master.IsConnected) //Device connected
                {
                    try
                    {
                        // Channel map and transmit power are applied only after a connection
                        // exists, and before pipes are discovered.
                        master.SetChannelMap(channel_map);
                        master.SetRadioTxPower(tx_power);
                        master.DiscoverPipes();

                        //Update connection parameenters
                        connectionParameters.ConnectionIntervalMs = connectionIntervalMs;
                        // Requested interval takes effect here; the timing printed next covers
                        // connect, discovery and this update.
                        master.UpdateConnectionParameters(connectionParameters);
                        TimeSpan delta = DateTime.Now - startConnectionTime;
                        Console.WriteLine("Discovery took " + delta.TotalMilliseconds + " ms");

                        //Yield execution until "stop" is written to the console 
                        WaitFor("stop");
                    }
                    catch (Exception e)
                    {
                        // On failure the program still waits for "stop" so the controlling side
                        // sees the same handshake.
                        Console.WriteLine(e.ToString());
                        WaitFor("stop");
                    }
                    }
                    else {
                        Console.WriteLine("Could not connect to device.");
                        WaitFor("stop");
                    }
                }

            //Resets the Master Emulator reference design and ends the HCI comport communication
            master.Reset();

            //Closes all connections; happens when the program stops running
            master.Close();
        }

        /// <summary>
        /// Reads standard input until the command arrives; false if input closes first.
        /// </summary>
        static bool WaitFor(string command)
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.CompareTo(command) != 0);
            return line != null;
        }

        static void master_Connected(object sender, EventArgs e)
        {
            string msg = "CONNECTED EVENT";

            Console.WriteLine(msg);
            System.Diagnostics.Debug.WriteLine(msg);
        }

        static void master_Disconnected(object sender, ValueEventArgs<DisconnectReason> e)
        {
            Console.WriteLine("Disconnected.");
            // Totals cover the whole run, including packets before any update of connection
            // parameters.
            Console.WriteLine(string.Format("\tReceived packets: {0:d}", received_packets));
            Console.WriteLine(string.Format("\tLost packets: {0:d}", lost_packets));
        }

        static void master_DataReceived(object sender, PipeDataEventArgs e)
        {

            CountPacket(e); 
        }

        /// <summary>
        /// Runs once per received packet and updates the shared counters with no locking.
        /// </summary>
        static void CountPacket(PipeDataEventArgs e)
        {
            // Only the first byte of each packet is read as a sequence counter; an empty payload
            // throws.
            byte received_counter = e.PipeData[0];

            // Counter wraps at 256, so byte arithmetic gives the gap modulo 256: last 254,
            // received 1 gives (1-254-1) = -254, cast to 2 lost. A repeated counter gives 255, not
            // 0.
            byte counter_diff = (byte)((received_counter - packet_counter) - 1);

            // The first packet has no predecessor to compare with, so any gap before it is not
            // counted as loss.
            if (!first_run && counter_diff > 0)
            {
                Console.WriteLine(string.Format("Lost {0:d} packets", counter_diff));
                lost_packets += counter_diff;
            }

            packet_counter = received_counter;

            received_packets++;

            //Reset the first_run
            first_run = false;
        }

        static void master_LogMessage(object sender, ValueEventArgs<string> e)
        {
            // Every notification is logged; skipping these keeps per-packet traffic off the
            // console while counting goes on in DataReceived.
            if (e.Value.Contains("Received AttHandleValueNotification"))
                return;

            string log = "[Log] " + e.Value;

            Console.WriteLine(log);
            System.Diagnostics.Debug.WriteLine(log);
        }
    }
}
