/*
 * Runs CmnMain's serial jobs against a Python script started per test, which is given a path under
 * a fresh temp folder that the tests then open as the port name. Packets that CmnMain receives are
 * pushed by OnReceivePacket into a blocking queue. Next waits on that queue and acknowledges each
 * packet it skips with Processed. A returned packet is left for the caller to acknowledge. Since
 * CmnMain is static and shared, each test must start it, and Dispose must stop it before the
 * script is killed and the folder deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using XUtils.Communs;
using XUtils.Protocol;
using Xunit;

namespace XUtils.Tests
{
    /// <summary>
    /// The serial jobs through CmnMain, in the order the window uses them, against the module
    /// stand-in stubs/module.py. One class, since CmnMain is static.
    /// </summary>
    public class ModuleSerialTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and link
        /// path.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("module").FullName;
        /// <summary>
        /// Filled by CmnMain through OnReceivePacket and drained by Next with a timeout.
        /// </summary>
        private readonly BlockingCollection<string> packets = new BlockingCollection<string>();
        private readonly Process module;
        private readonly string link;
        /// <summary>
        /// Set only when Start succeeds, so Dispose sends its closing command only on an open port.
        /// </summary>
        private bool opened;

        public ModuleSerialTests()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the output folder until stubs/module.py is found; at the filesystem
            // root GetDirectoryName returns null and Path.Combine then throws.
            while (!File.Exists(Path.Combine(root, "stubs", "module.py")))
            {
                root = Path.GetDirectoryName(root);
            }
            link = Path.Combine(folder, "module");
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "stubs", "module.py"));
            start.ArgumentList.Add(link);
            module = Process.Start(start);
            // Blocks until the script writes its first line, whose text is discarded, before
            // CmnMain is touched.
            module.StandardOutput.ReadLine();

            // As MainWindow's constructor does.
            CmnMain.OnReceivePacket = packets.Add;
            CmnMain.Init();
        }

        public void Dispose()
        {
            // C=1 ends any streaming before the port closes, and its answer is the last packet.
            if (opened)
            {
                CmnMain.Processed();
                CmnPaketCmd.PaketOutCmdSend(1, 0);
                Next("INF");
                System.Threading.Thread.Sleep(100);
            }
            // Runs even when Start was never called or failed.
            CmnMain.Stop();
            module.Kill();
            module.WaitForExit();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The next packet whose text holds the type; every packet is followed by Processed, as
        /// DataWork does.
        /// </summary>
        private string Next(string type)
        {
            // A five-second silence ends the loop and throws, so a missing reply fails the test
            // instead of hanging it.
            while (packets.TryTake(out string packet, Wait))
            {
                if (packet.Contains(type))
                {
                    return packet;
                }
                // Skipped packets are acknowledged so that further packets can arrive.
                CmnMain.Processed();
            }
            throw new TimeoutException("no " + type + " packet");
        }

        private void StartAndAskInfo()
        {
            opened = CmnMain.Start(new CmnSerialPort.CmnChannelsSerPort { Name = link });
            Assert.True(opened);
            CmnPaketCmd.PaketOutCmdSend(1, 0);
            // The address is written as two digits in the packet text.
            Assert.StartsWith("[01 INF ", Next("INF"));
            CmnMain.Processed();
        }

        [Fact]
        public void StartBringsTheInfoPacket()
        {
            StartAndAskInfo();
        }

        [Fact]
        public void DataStreamsOnlyAfterEachProcessed()
        {
            StartAndAskInfo();
            CmnPaketCmd.PaketOutCmdSend(2, 0);
            var paketIn = new Protocol05.PaketInOut { CheckCRC = false };
            Assert.True(paketIn.PaketInFromString(Next("ANS")));
            Assert.Equal(1, paketIn.Address);
            Assert.Equal(0, paketIn.PaketInGetNameInt("I"));
            int count = paketIn.PaketInGetNameInt();
            // int.MaxValue is what the reader returns for a missing value, so this rules out a
            // packet without the counter.
            Assert.True(count > 0 && count < int.MaxValue);

            // No second ANS may arrive within half a second while the first is still
            // unacknowledged.
            Assert.False(packets.TryTake(out _, TimeSpan.FromMilliseconds(500)));
            CmnMain.Processed();
            paketIn.PaketInFromString(Next("ANS"));
            paketIn.PaketInGetNameInt("I");
            Assert.True(paketIn.PaketInGetNameInt() > count);
        }

        [Fact]
        public void StopThenStartAgainOnTheSameLink()
        {
            StartAndAskInfo();
            Assert.True(CmnMain.Stop());
            StartAndAskInfo();

            // Stopped while a packet waits for Processed and the next one is being read.
            CmnPaketCmd.PaketOutCmdSend(2, 0);
            Next("ANS");
            // Gives the reader time to be inside the next read when Stop is called.
            System.Threading.Thread.Sleep(150);
            Assert.True(CmnMain.Stop());
            StartAndAskInfo();
        }

        [Fact]
        public void StartOnAMissingPortFails()
        {
            // Start returns false, so opened stays false and Dispose skips the C=1 exchange.
            Assert.False(CmnMain.Start(new CmnSerialPort.CmnChannelsSerPort { Name = Path.Combine(folder, "none") }));
        }
    }
}
