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
    /// Listens on TCPPort and serves each accepted client on a TCPThread of its own.
    /// </summary>
    public class TCPServerThread
    {
        public delegate void OnShowInfo(EndPoint remotePoint, string smsg);
        public event OnShowInfo ShowInfo;

        private bool _running;
        private Socket _socket;
        private IGenerateSequenceNumber _sequenceNumberManager;
        private IDatabase _databaseManager;

        public TCPServerThread(IGenerateSequenceNumber sequenceNumberManager, IDatabase databaseManager)
        {
            _sequenceNumberManager = sequenceNumberManager;
            _databaseManager = databaseManager;
        }

        private void _tcpThread_ShowInfo(EndPoint remotePoint, string smsg)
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
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.Bind(new IPEndPoint(IPAddress.Any, ApplicationSettings.Instance.AppSettings.TCPPort));
            _socket.Listen(10);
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
            while (_running)
            {
                try
                {
                    TCPThread tcpThread = new TCPThread(_socket.Accept(), new ProcessesPackage(_sequenceNumberManager, _databaseManager));
                    tcpThread.ShowInfo += new TCPThread.OnShowInfo(_tcpThread_ShowInfo);
                    tcpThread.Start();
                }
                catch (Exception ex)
                {
                    // The socket closed by Stop ends the blocking accept; that is no error.
                    if (!_running)
                        break;
                    MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                    RaiseShowInfo(null, ex.Source + ex.Message);
                }
            }
        }
    }
}
