/*
 * Builds and supervises three workers, UDP, DNS lookup and TCP, which share the same
 * sequence-number and database services. The UDP and TCP ShowInfo messages are passed on through
 * this class's own ShowInfo event. Start always launches UDP and launches the other two according
 * to the UseWeb and SupportTCP settings. Setting Running to false, from Stop or from a failed
 * Start, stops all three.
 */
using System;
using DralaRex.SequenceNumberManager;
using DralaRex.Utility;
using System.Net;
using MT.Framework.LogManager;

namespace DralaRex.ServerManager
{
    public class ServerThread
    {
        public delegate void OnShowInfo(EndPoint remotePoint, string smsg);
        public event OnShowInfo ShowInfo;

        private bool _running;

        private UDPServerThread _udpServerThread;
        private DNSThread _dnsThread;
        private TCPServerThread _tcpServerThread;

        public bool Running
        {
            get { return _running; }
            private set 
            { 
                // Every false assignment stops all three workers, including any that Start skipped
                // because of the settings.
                _running = value;
                if (!value)
                {
                    _udpServerThread.Stop();
                    _dnsThread.Stop();
                    _tcpServerThread.Stop();
                }
            }
        }

        public ServerThread(IGenerateSequenceNumber sequenceNumberManager, IDatabase databaseManager)
        {
            _udpServerThread = new UDPServerThread(sequenceNumberManager, databaseManager);
            // Both child handlers lead into RaiseShowInfo, so subscribers receive UDP and TCP
            // messages through one event.
            _udpServerThread.ShowInfo += new UDPServerThread.OnShowInfo(_udpServerThread_ShowInfo);

            _dnsThread = new DNSThread();

            _tcpServerThread = new TCPServerThread(sequenceNumberManager, databaseManager);
            _tcpServerThread.ShowInfo += new TCPServerThread.OnShowInfo(_tcpServerThread_ShowInfo);
        }

        private void _tcpServerThread_ShowInfo(EndPoint remotePoint, string smsg)
        {
            RaiseShowInfo(remotePoint, smsg);
        }

        private void _udpServerThread_ShowInfo(EndPoint remotePoint, string smsg)
        {
            RaiseShowInfo(remotePoint, smsg);
        }

        private void RaiseShowInfo(EndPoint remotePoint, string smsg)
        {
            // With no subscriber the message is simply dropped.
            if (ShowInfo == null)
                return;

            ShowInfo(remotePoint,smsg);
        }

        public void Start()
        {
            try
            {
                // If a start call throws, the later workers are not started. The catch then sets
                // Running false, which also stops the ones already running.
                _udpServerThread.Start();

                if (ApplicationSettings.Instance.AppSettings.UseWeb)
                    _dnsThread.Start();

                if(ApplicationSettings.Instance.AppSettings.SupportTCP)
                    _tcpServerThread.Start();

                Running = true;
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message,ex,LogLevel.Error);
                Running = false;
            }
        }

        public void Stop()
        {
            Running = false;
        }
    }
}
