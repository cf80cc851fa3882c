using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DralaRex.ScaleManager;
using DralaRex.SequenceNumberManager;
using DralaRex.ServerManager;
using DralaRex.Utility;
using Xunit;

namespace DralaRex.Server.Tests
{
    // ServerThread joined as Program joins it, on loopback ports and a new database from
    // src/schema.sql. The tests share the settings, so they stay in this one class (run serially).
    public class ServerThreadTests : IDisposable
    {
        private AppSettings _settings = ApplicationSettings.Instance.AppSettings;
        private List<string> _shown = new List<string>();
        private ServerThread _server;

        public ServerThreadTests()
        {
            _settings.UDPPort = 16000;
            _settings.TCPPort = 16001;
            _settings.DNSServerIP = "127.0.0.1";
            _settings.DNSServerPort = 16002;
            _settings.UseWeb = _settings.SupportTCP = false;
            _settings.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

            DatabaseManager database = new DatabaseManager();
            database.Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src/schema.sql")));
            // Scales 1 and 2 belong to store 10, scale 3 to store 20.
            database.Query("INSERT INTO ScaleInfo (ScaleID, ScaleIP, StoreID) VALUES (1, '127.0.0.11', 10), (2, '127.0.0.12', 10), (3, '127.0.0.13', 20)");

            _server = new ServerThread(new SequenceNumberGenerator(), database);
            _server.ShowInfo += new ServerThread.OnShowInfo(_server_ShowInfo);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private void _server_ShowInfo(EndPoint remotePoint, string smsg)
        {
            lock (_shown)
                _shown.Add(smsg);
        }

        // Sends a package from a new UDP scale; the reply, or null when none comes within a second.
        private static byte[] AskUdp(params byte[] package)
        {
            using (UdpClient scale = new UdpClient())
            {
                scale.Client.ReceiveTimeout = 1000;
                scale.Send(package, package.Length, "127.0.0.1", 16000);
                IPEndPoint remote = null;
                try { return scale.Receive(ref remote); }
                catch (SocketException) { return null; }
            }
        }

        private static void AssertReply(short scaleID, int sequenceNumber, byte[] reply, int len)
        {
            Assert.Equal(6, len);
            Assert.Equal(scaleID, BitConverter.ToInt16(reply, 0));
            Assert.Equal(sequenceNumber, BitConverter.ToInt32(reply, 2));
        }

        [Fact]
        public void StartsUdpAlwaysTcpOnlyWhenSupportedAndFailsWhenUdpPortIsTaken()
        {
            _server.Start();
            Assert.True(_server.Running);
            Assert.NotNull(AskUdp(1, 0));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 16001));
            _server.Stop();
            Assert.False(_server.Running);

            _settings.SupportTCP = true;
            using (UdpClient taken = new UdpClient(16000))
                _server.Start();
            Assert.False(_server.Running);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 16001));
        }

        [Fact]
        public void UdpRepliesWithTheNextSequenceNumberOfTheScalesStore()
        {
            _server.Start();
            byte[] reply = AskUdp(1, 0);
            AssertReply(1, 1, reply, reply.Length);
            reply = AskUdp(2, 0);
            AssertReply(2, 2, reply, reply.Length);
            reply = AskUdp(3, 0);
            AssertReply(3, 1, reply, reply.Length);
            Assert.Equal(3, _shown.Count);
        }

        [Fact]
        public void TcpAnswersEachRequestOnOneConnectionAndShowsItThroughTCPThread()
        {
            _settings.SupportTCP = true;
            _server.Start();
            using (TcpClient client = new TcpClient("127.0.0.1", 16001))
            {
                client.ReceiveTimeout = 1000;
                NetworkStream stream = client.GetStream();
                byte[] reply = new byte[64];
                short[] scaleIDs = { 3, 1, 3 };
                int[] sequenceNumbers = { 1, 1, 2 };
                for (int i = 0; i < 3; i++)
                {
                    stream.Write(BitConverter.GetBytes(scaleIDs[i]), 0, 2);
                    AssertReply(scaleIDs[i], sequenceNumbers[i], reply, stream.Read(reply, 0, reply.Length));
                }
                // Once the scale closes its side, TCPThread closes the connection too.
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, stream.Read(reply, 0, reply.Length));
            }
            Assert.Equal(new[] { "Scale 3 gets sequence number 1", "Scale 1 gets sequence number 1", "Scale 3 gets sequence number 2" }, _shown);
        }

        [Fact]
        public void RefusesAnUnregisteredScaleAndAPackageWithNoScaleID()
        {
            _server.Start();
            Assert.Null(AskUdp(9, 0));
            Assert.Null(AskUdp(1));
            Assert.Equal(2, _shown.Count);
            Assert.Contains("scale 9 is not registered", _shown[0]);
            Assert.Contains("1 byte(s) holds no scale ID", _shown[1]);
        }

        [Fact]
        public void WebModeLooksUpEachScaleAndKeepsTheStoredIPOfAnUnknownOne()
        {
            _settings.UseWeb = true;
            _settings.DNSClientID = "77";
            TcpListener lookupService = new TcpListener(IPAddress.Loopback, 16002);
            lookupService.Start();
            _server.Start();
            using (Socket connection = lookupService.AcceptSocket())
            {
                connection.ReceiveTimeout = 5000;
                for (short scaleID = 1; scaleID <= 3; scaleID++)
                {
                    byte[] request = new byte[6];
                    Assert.Equal(6, connection.Receive(request));
                    Assert.Equal(77, BitConverter.ToInt32(request, 0));
                    Assert.Equal(scaleID, BitConverter.ToInt16(request, 4));
                    // The service knows scale 2 only; the others get their request back.
                    byte[] reply = request;
                    if (scaleID == 2)
                    {
                        reply = new byte[24];
                        BitConverter.GetBytes(scaleID).CopyTo(reply, 6);
                        Encoding.ASCII.GetBytes("127.0.0.22").CopyTo(reply, 8);
                    }
                    connection.Send(reply);
                }
                // The pass ends by closing its connection.
                Assert.Equal(0, connection.Receive(new byte[6]));
            }
            lookupService.Stop();

            object dnsThread = typeof(ServerThread).GetField("_dnsThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_server);
            FieldInfo scaleListField = typeof(DNSThread).GetField("_scaleList", BindingFlags.NonPublic | BindingFlags.Instance);
            Dictionary<string, ScaleInfo> scaleList = null;
            for (int i = 0; i < 50 && (scaleList == null || scaleList.Count < 3); i++, Thread.Sleep(100))
                scaleList = (Dictionary<string, ScaleInfo>)scaleListField.GetValue(dnsThread);
            Assert.Equal(3, scaleList.Count);
            Assert.Equal(2, scaleList["127.0.0.22:2"].ScaleID);
            Assert.Equal("127.0.0.22", scaleList["127.0.0.22:2"].ScaleIP);
            Assert.Equal(1, scaleList["127.0.0.11"].ScaleID);
        }
    }
}
