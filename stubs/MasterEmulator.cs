// Stand-in for the Nordicsemi MasterEmulator .NET library and the Bluetooth LE master emulator board it
// drives, written from Program.cs's calls alone. The peer device is the text file named by the environment
// variable MASTER_EMULATOR_PEER: one notification a line, its payload in hex.
using System;
using System.IO;
using System.Threading;

namespace Nordicsemi
{
    public enum PipeStore { Remote }

    public enum PipeType { Receive }

    public enum ConnectionMode { Direct }

    public enum DisconnectReason { LocalHostTerminatedConnection }

    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value) { Value = value; }

        public T Value { get; private set; }
    }

    public class PipeDataEventArgs : EventArgs
    {
        public PipeDataEventArgs(byte[] pipeData) { PipeData = pipeData; }

        public byte[] PipeData { get; private set; }
    }

    public class BtUuid
    {
        private readonly string text;

        public BtUuid(int uuid16) { text = uuid16.ToString("X4"); }

        public BtUuid(int uuid16, string baseUuid) { text = uuid16.ToString("X4") + "/" + baseUuid; }

        public override string ToString() { return text; }
    }

    public class BtDeviceAddress
    {
        public BtDeviceAddress(string address) { Value = address; }

        public string Value { get; private set; }
    }

    public class BtScanParameters
    {
        public double ScanIntervalMs { get; set; }
        public double ScanWindowMs { get; set; }
    }

    public class BtConnectionParameters
    {
        public double ConnectionIntervalMs { get; set; }
        public int SlaveLatency { get; set; }
        public double SupervisionTimeoutMs { get; set; }
    }

    public class MasterEmulator
    {
        public event EventHandler<ValueEventArgs<string>> LogMessage;
        public event EventHandler<PipeDataEventArgs> DataReceived;
        public event EventHandler Connected;
        public event EventHandler<ValueEventArgs<DisconnectReason>> Disconnected;

        public bool IsOpen { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsConnected { get; private set; }

        private string setup = "";
        private string[] peerNotifications;
        private Thread notifier;

        private void Log(string text)
        {
            LogMessage?.Invoke(this, new ValueEventArgs<string>(text));
        }

        public void SetupAddService(BtUuid uuid, PipeStore store) { setup += " service " + uuid + " (" + store + ")"; }

        public void SetupAddCharacteristicDefinition(BtUuid uuid, int maxLength, byte[] initialValue)
        {
            setup += " characteristic " + uuid + " (" + maxLength + " octets)";
        }

        public void SetupAssignPipe(PipeType type) { setup += " pipe " + type; }

        public void Open(string usbSerial)
        {
            IsOpen = true;
            Log("Board " + usbSerial + " opened");
        }

        public void Run()
        {
            IsRunning = true;
            Log("Board running");
        }

        public void Connect(BtDeviceAddress address, ConnectionMode mode, BtConnectionParameters parameters)
        {
            string peer = Environment.GetEnvironmentVariable("MASTER_EMULATOR_PEER");
            if (peer == null || !File.Exists(peer))
            {
                Log("No answer from " + address.Value);
                return;
            }
            peerNotifications = File.ReadAllLines(peer);
            IsConnected = true;
            Log("Connected to " + address.Value + " (" + mode + ", " + parameters.ConnectionIntervalMs + " ms)");
            Connected?.Invoke(this, EventArgs.Empty);
        }

        public void SetChannelMap(string channelMap)
        {
            Convert.FromHexString(channelMap);
            Log("Channel map " + channelMap);
        }

        public void SetRadioTxPower(int power) { Log("Tx power " + power + " dBm"); }

        public void DiscoverPipes()
        {
            Log("Pipes discovered:" + setup);
            notifier = new Thread(() =>
            {
                foreach (string payload in peerNotifications)
                {
                    Log("Received AttHandleValueNotification " + payload);
                    DataReceived?.Invoke(this, new PipeDataEventArgs(Convert.FromHexString(payload)));
                }
            });
            notifier.Start();
        }

        public void UpdateConnectionParameters(BtConnectionParameters parameters)
        {
            Log("Connection interval " + parameters.ConnectionIntervalMs + " ms, latency " + parameters.SlaveLatency
                + ", supervision timeout " + parameters.SupervisionTimeoutMs + " ms");
        }

        public void Reset()
        {
            notifier?.Join();
            if (IsConnected)
            {
                IsConnected = false;
                Log("Disconnected");
                Disconnected?.Invoke(this, new ValueEventArgs<DisconnectReason>(DisconnectReason.LocalHostTerminatedConnection));
            }
            IsRunning = false;
            Log("Board reset");
        }

        public void Close()
        {
            IsOpen = false;
            Log("Board closed");
        }
    }
}
