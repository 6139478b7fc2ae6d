/*
 * Checks the built program end to end by starting it as a separate process, feeding it a scripted
 * peer and standard input, and asserting on what it prints. Each test goes through Run, which
 * requires a zero exit code and a finish within 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace masterEmulatorTester.Tests
{
    public class ProgramTests
    {
        // Runs the built program as the controlling program does: arguments, "start" and "stop" on standard
        // input, and the peer's notifications in a file named by MASTER_EMULATOR_PEER (unset for no peer).
        private static string Run(string peer, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "masterEmulatorTester.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // The variable is removed first so that a value inherited from the test runner's
            // environment cannot give a peer to the no-peer cases.
            info.Environment.Remove("MASTER_EMULATOR_PEER");
            if (peer != null)
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, peer);
                info.Environment["MASTER_EMULATOR_PEER"] = file;
            }
            using (Process process = Process.Start(info))
            {
                // Closing standard input after "stop" gives the program end of input, so it cannot
                // wait for more commands.
                process.StandardInput.Write("start\nstop\n");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsageOnly()
        {
            // With two arguments instead of four, the whole output must be exactly the usage line.
            Assert.Equal("Usage: masterEmulatorTester channel_map connection_interval search_timeout tx_power\n",
                Run(null, "1FFFFFFFFF", "25"));
        }

        [Fact]
        public void SessionCountsReceivedAndLostPackets()
        {
            // The expected counts match one-byte payloads read as a counter that wraps at 256. FE
            // to 01 skips FF and 00 (2). 02 to 05 skips 2. 05 to C8 (200) skips 194. C8 to 64
            // (100) wraps and skips 155. The total is 353 lost out of 7 received.
            string output = Run("FD\nFE\n01\n02\n05\nC8\n64\n", "1FFFFFFFFF", "25", "15", "0");

            foreach (string line in new[] { "IsOpen: True", "IsRunning: True", "ready", "CONNECTED EVENT",
                "IsConnected: True", "Lost 194 packets", "Lost 155 packets", "[Log] " })
                Assert.Contains(line, output);
            Assert.Matches(@"Discovery took [\d.]+ ms", output);
            Assert.Equal(2, Regex.Matches(output, "Lost 2 packets").Count);
            Assert.Contains("Received packets: 7\n", output);
            Assert.Contains("Lost packets: 353\n", output);
            // "[Log] " lines must appear, but the stub's per-notification log text must not.
            Assert.DoesNotContain("Received AttHandleValueNotification", output);
        }

        [Fact]
        public void NoPeerCannotConnectAndEndsOnStop()
        {
            string output = Run(null, "1FFFFFFFFF", "25", "15", "0");

            Assert.Contains("IsConnected: False\nCould not connect to device.\n", output);
        }

        [Fact]
        public void ChannelMapNotHexPrintsExceptionAndEndsOnStop()
        {
            // "XYZ" makes the stub's hex parse of the channel map throw FormatException, and the
            // zero counts show that no notification was delivered.
            string output = Run("01\n02\n", "XYZ", "25", "15", "0");

            Assert.Contains("FormatException", output);
            Assert.Contains("Received packets: 0\n", output);
            Assert.Contains("Lost packets: 0\n", output);
        }
    }
}
