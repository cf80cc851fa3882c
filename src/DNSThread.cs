/*
 * Runs a background loop that, about once a minute, opens a TCP connection, reads the scale rows
 * from the database, sends one six-byte query per scale and reads each reply for an address. Each
 * pass fills a fresh dictionary of ScaleInfo. The key is the returned address plus the scale
 * number, or the database address alone when the reply is short. Start launches the worker thread.
 * Stop only clears Running, so the thread exits at its next check of the flag, which can be as
 * much as a full sleep later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using DralaRex.ScaleManager;
using System.Data;
using DralaRex.Utility;
using MT.Framework.LogManager;

namespace DralaRex.ServerManager
{
    public class DNSThread
    {
        /// <summary>
        /// Replaced with a new dictionary at the start of every pass, so entries never carry over
        /// from one pass to the next.
        /// </summary>
        private Dictionary<string, ScaleInfo> _scaleList;
        private bool _running;

        public DNSThread()
        { }

        public bool Running
        {
            get { return _running; }
            private set { _running = value; }
        }

        public void Start()
        {
            Thread thread = new Thread(DNSWork);
            // Running is set before the thread starts so that the first loop test in DNSWork
            // passes.
            Running = true;
            thread.Start();
        }

        public void Stop()
        {
            Running = false;
        }


        private void DNSWork()
        {
            while (Running)
            {
                TCPComm tcpClient = new TCPComm();
                // When the connection cannot be opened, the whole pass is skipped and retried
                // after 60 seconds.
                if (!tcpClient.Open())
                {
                    tcpClient.Close();
                    Thread.Sleep(60 * 1000);
                    continue;
                }


                ScaleInfoManager manager = new ScaleInfoManager();
                _scaleList = new Dictionary<string, ScaleInfo>();
                if (manager.List())
                {
                    foreach (DataRow row in manager.Table.Rows)
                    {
                        if (!Running)
                            break;

                        ScaleInfo info = new ScaleInfo();

                        info.Id = row["Id"].ToString();
                        info.ScaleID = Convert.ToInt32(row["ScaleID"].ToString());
                        info.ScaleIP = row["ScaleIP"].ToString();
                        info.ScaleMac = row["ScaleMac"].ToString();
                        info.ScaleName = row["ScaleName"].ToString();
                        info.ScaleType = row["ScaleType"].ToString();
                        info.StoreID = Convert.ToInt32(row["StoreID"].ToString());

                        try
                        {
                            // Request layout: bytes 0-3 hold the client ID and bytes 4-5 hold the
                            // scale ID as a 16-bit value, both in BitConverter's machine byte
                            // order. A DNSClientID that does not parse leaves the client ID at 0.
                            byte[] ba = new byte[6];

                            int clientID = 0;
                            int.TryParse(ApplicationSettings.Instance.AppSettings.DNSClientID, out clientID);
                            BitConverter.GetBytes(clientID).CopyTo(ba, 0);
                            BitConverter.GetBytes(Convert.ToInt16(row["ScaleID"].ToString())).CopyTo(ba, 4);

                            // A failed send or receive skips this scale without adding it to the
                            // list.
                            if (!tcpClient.SendData(ba, 6))
                                continue;

                            byte[] buffer = new byte[0];
                            int nLen = 0;
                            if (!tcpClient.RecvData(out buffer, out nLen))
                                continue;

                            // A reply shorter than 24 bytes has no address field, so the scale is
                            // stored under its database IP alone. A 10-byte reply, for example,
                            // takes this path.
                            if (nLen < 24)
                            {
                                if (!_scaleList.ContainsKey(info.ScaleIP))
                                {
                                    _scaleList.Add(info.ScaleIP, info);
                                }
                                continue;
                            }

                            // Bytes 6-7 give the scale number and bytes 8-23 a NUL-padded address
                            // text, which is cut at its first NUL. If there is no NUL, IndexOf
                            // returns -1, Remove throws, and the catch logs a warning.
                            int scaleID = BitConverter.ToInt16(buffer, 6);
                            string szIP = Encoding.Default.GetString(buffer, 8, 16);
                            szIP = szIP.Remove(szIP.IndexOf('\0'));
                            info.ScaleIP = szIP;

                            // For an address A and scale number 3 the key is "A:3". A repeated key
                            // keeps the first entry.
                            if (!_scaleList.ContainsKey(info.ScaleIP + ":" + scaleID.ToString()))
                                _scaleList.Add(info.ScaleIP + ":" + scaleID.ToString(), info);
                        }
                        catch (Exception ex)
                        {
                            MTLogger.WriteLog("Prepare DNS Send Data Error " + info.ScaleID + ":" + info.ScaleIP,ex,LogLevel.Warning);
                        }
                    }
                }

                tcpClient.Close();
                Thread.Sleep(60 * 1000);
            }
        }
    }
}
