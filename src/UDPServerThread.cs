using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DralaRex.SequenceNumberManager;
using DralaRex.Utility;
using MT.Framework.LogManager;

namespace DralaRex.ServerManager
{
    /// <summary>
    /// Receives the scales' datagrams on UDPPort and sends back each reply there is.
    /// </summary>
    public class UDPServerThread
    {
        public delegate void OnShowInfo(EndPoint remotePoint, string smsg);
        public event OnShowInfo ShowInfo;

        private bool _running;
        private Socket _socket;
        private ProcessesPackage _processesPackage;

        public UDPServerThread(IGenerateSequenceNumber sequenceNumberManager, IDatabase databaseManager)
        {
            _processesPackage = new ProcessesPackage(sequenceNumberManager, databaseManager);
            _processesPackage.ShowInfo += new ProcessesPackage.OnShowInfo(_processesPackage_ShowInfo);
        }

        private void _processesPackage_ShowInfo(EndPoint remotePoint, string smsg)
        {
            RaiseShowInfo(remotePoint, smsg);
        }

        private void RaiseShowInfo(EndPoint remotePoint, string smsg)
        {
            if (ShowInfo == null)
                return;

            ShowInfo(remotePoint, smsg);
        }

        /// <summary>
        /// Binds at once, so a port that is taken throws here.
        /// </summary>
        public void Start()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Any, ApplicationSettings.Instance.AppSettings.UDPPort));
            _running = true;
            new Thread(DoWork).Start();
        }

        public void Stop()
        {
            _running = false;
            if (_socket != null)
                _socket.Close();
        }

        private void DoWork()
        {
            byte[] buffRecv = new byte[1024];
            byte[] buffSend = new byte[1024];
            string smsg = "";

            while (_running)
            {
                EndPoint remotePoint = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    int receiveLen = _socket.ReceiveFrom(buffRecv, ref remotePoint);
                    int nLen = 0;
                    if (_processesPackage.ProcessesReceivedPackage(
                        buffRecv, receiveLen, remotePoint, ref buffSend, ref nLen, ref smsg) && nLen > 0)
                        _socket.SendTo(buffSend, nLen, SocketFlags.None, remotePoint);
                }
                catch (Exception ex)
                {
                    // The socket closed by Stop ends the blocking receive; that is no error.
                    if (!_running)
                        break;
                    MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                    RaiseShowInfo(remotePoint, ex.Source + ex.Message);
                }
            }
        }
    }
}
