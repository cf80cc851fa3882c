/*
 * Serves one accepted TCP client on its own thread. It receives up to 1024 bytes at a time, logs
 * them as hex, hands them to ProcessesPackage and sends back any reply that produces. An idle
 * timer closes the connection after two minutes without received data. The timer starts in the
 * constructor and is recreated on each non-empty read. The session ends on a zero-length read,
 * when the socket no longer reports Connected, or when Stop runs from the timer or a caller.
 * Messages from ProcessesPackage and from caught errors are raised again through ShowInfo.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using MT.Framework.LogManager;

namespace DralaRex.ServerManager
{
    internal class TCPThread
    {
        public delegate void OnShowInfo(EndPoint remotePoint, string smsg);

        //TCP Server自动关闭时间
        private const int AutoClosedTime = 2 * 60 * 1000;
        public event OnShowInfo ShowInfo;

        /// <summary>
        /// Created in the constructor but started only by Start, so the idle timer is already
        /// counting before this thread runs.
        /// </summary>
        private Thread _workThread;
        //客户端连接上来的Socket
        private Socket _socket;
        //自动关闭计时器
        private System.Timers.Timer _timer;
        private ProcessesPackage _processesPackage;

        public TCPThread(Socket socket,ProcessesPackage processesPackage)
        {
            _socket = socket;
            _processesPackage = processesPackage;
            // Subscribing here makes package-processing messages appear on this object's ShowInfo
            // event.
            _processesPackage.ShowInfo += new ProcessesPackage.OnShowInfo(_processesPackage_ShowInfo);

            _timer = new System.Timers.Timer();
            _timer.Interval = AutoClosedTime;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            _timer.Start();

            _workThread = new Thread(this.DoWork);
        }

        /// <summary>
        /// 计时器到时时Socket关闭
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this Stop runs apart
            // from DoWork and aborts it from outside.
            this.Stop();
        }

        private void _processesPackage_ShowInfo(EndPoint remotePoint, string smsg)
        {
            RaiseShowInfo(remotePoint, smsg);
        }

        public void Start()
        {
            if (_workThread != null)
                _workThread.Start();
        }

        /// <summary>
        /// The timer is closed first so no further timeout is raised, then the socket is closed and
        /// the thread aborted. Any exception along the way is swallowed, so a repeated call or a
        /// call from the timer does not throw.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_timer != null)
                    _timer.Close();
                if (_socket != null)
                    _socket.Close();
                if (_workThread != null)
                    _workThread.Abort();
            }
            catch (Exception)
            {
            }
        }

        private void RaiseShowInfo(EndPoint remotePoint, string smsg)
        {
            if (ShowInfo == null)
                return;

            ShowInfo(remotePoint, smsg);
        }

        private void DoWork()
        {
            // With no socket the thread ends at once without reading anything.
            if (_socket == null)
                return;

            //数据接受缓冲区，该缓冲区最理想的是有数据包的最大长度--TCPStream中为1024
            byte[] buffRecv = new byte[1024];
            //发送缓冲区
            byte[] buffSend = new byte[1024];
            string smsg = "";
            //远程连接端
            EndPoint remotePoint = _socket.RemoteEndPoint;
            int receiveLen = 0;
            int nLen = 0;

            // The ref remotePoint from ReceiveFrom is the endpoint used for logging, for
            // ProcessesPackage and for replies.
            while (_socket != null && _socket.Connected)
            {
                try
                {
                    //接收客户端连接数据
                    receiveLen = _socket.ReceiveFrom(buffRecv, ref remotePoint);

                    //检查是否有接收到数据
                    if (receiveLen > 0)
                    {
                        //重置自动关闭计时器
                        _timer.Close();
                        // Closing the old timer and starting a new one restarts the 120000 ms idle
                        // window from this read, so only a silent period ends the session.
                        _timer = new System.Timers.Timer();
                        _timer.Interval = AutoClosedTime;
                        _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
                        _timer.Start();

                        MTLogger.WriteLog("TCP Reveive Data From " + ((IPEndPoint)remotePoint).Address.ToString(), LogLevel.Debug);
                        nLen = 0;
                        // Each byte becomes two hex digits and a space, so bytes 0x01 and 0xAB log
                        // as "01 AB ".
                        string szRecv = "";
                        //打印原始接收数据
                        for (int i = 0; i < receiveLen; i++)
                            szRecv = szRecv + buffRecv[i].ToString("X2") + " ";
                        MTLogger.WriteLog("TCP Received Data = " + szRecv, LogLevel.Debug);

                        //处理接收的数据，并根据需要发包
                        if (_processesPackage.ProcessesReceivedPackage(
                            buffRecv, receiveLen, remotePoint, ref buffSend, ref nLen, ref smsg))
                        {
                            // A true result with nLen left at 0 means the packet was handled but
                            // needs no reply.
                            if (nLen > 0)
                            {
                                //发送相应数据
                                SendData(buffSend, nLen, remotePoint);
                            }
                        }

                    }
                    else
                    {
                        // A zero-length read on TCP means the peer has closed, and Connected does
                        // not turn false for it, so the loop ends here.
                        break;
                    }
                    receiveLen = 0;
                }
                catch (SocketException se)
                {
                    // Interrupted errors are neither logged nor shown. Any other socket error is
                    // logged and reported, and the loop receives again while the socket still
                    // reports Connected.
                    if (se.ErrorCode != (int)SocketError.Interrupted)
                    {
                        smsg = se.Source + se.Message;
                        MTLogger.WriteLog(se.Message, se, LogLevel.Error);
                        RaiseShowInfo(remotePoint, smsg);
                    }
                }
                catch (Exception ex)
                {
                    // Non-socket failures, including ones thrown from ProcessesReceivedPackage,
                    // are logged and reported, and the loop continues.
                    smsg = ex.Source + ex.Message;
                    MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                    RaiseShowInfo(remotePoint, smsg);
                }
            }

            try
            {
                // If Stop has already closed the socket, reading RemoteEndPoint throws and the
                // empty catch ignores it.
                MTLogger.WriteLog("TCP Client Closed " + ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString(),LogLevel.Debug);
                _socket.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="buff">发送缓冲区</param>
        /// <param name="len">发送数据长度</param>
        /// <returns>成功发送的数据长度</returns>
        private int SendData(byte[] buff, int len, EndPoint remoteEP)
        {
            // Returns the byte count that SendTo reports, or 0 if logging or sending throws. The
            // error is only logged.
            int nSend = 0;
            try
            {
                MTLogger.WriteLog("TCP Send Data To " + ((IPEndPoint)remoteEP).Address.ToString(), LogLevel.Debug);
                string szSend = "";
                //打印原始发送数据
                for (int i = 0; i < len; i++)
                    szSend = szSend + buff[i].ToString("X2") + " ";
                MTLogger.WriteLog("TCP Send Data = " + szSend, LogLevel.Debug);
                nSend = _socket.SendTo(buff, len,SocketFlags.None,remoteEP);
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
            }

            return nSend;
        }

    }
}
