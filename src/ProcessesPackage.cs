using System;
using System.Data;
using System.Net;
using DralaRex.SequenceNumberManager;
using DralaRex.Utility;

namespace DralaRex.ServerManager
{
    /// <summary>
    /// Answers a scale's package (bytes 0-1: its scale ID) with the scale ID and the next sequence
    /// number of its store (bytes 2-5), in machine byte order.
    /// </summary>
    public class ProcessesPackage
    {
        public delegate void OnShowInfo(EndPoint remotePoint, string smsg);
        public event OnShowInfo ShowInfo;

        private IGenerateSequenceNumber _sequenceNumberManager;
        private IDatabase _databaseManager;

        public ProcessesPackage(IGenerateSequenceNumber sequenceNumberManager, IDatabase databaseManager)
        {
            _sequenceNumberManager = sequenceNumberManager;
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// True with the reply in buffSend and its length in nLen; false, with no reply, for a
        /// package shorter than 2 bytes or a scale that is not registered.
        /// </summary>
        public bool ProcessesReceivedPackage(byte[] buffRecv, int len, EndPoint remotePoint, ref byte[] buffSend, ref int nLen, ref string smsg)
        {
            bool processed = false;
            if (len < 2)
            {
                smsg = "Refused: a package of " + len + " byte(s) holds no scale ID";
            }
            else
            {
                short scaleID = BitConverter.ToInt16(buffRecv, 0);
                DataTable table = _databaseManager.Query("SELECT StoreID FROM ScaleInfo WHERE ScaleID = @p0", scaleID);
                if (table.Rows.Count == 0)
                {
                    smsg = "Refused: scale " + scaleID + " is not registered";
                }
                else
                {
                    int sequenceNumber = _sequenceNumberManager.GenerateSequenceNumber(Convert.ToInt32(table.Rows[0]["StoreID"]));
                    BitConverter.GetBytes(scaleID).CopyTo(buffSend, 0);
                    BitConverter.GetBytes(sequenceNumber).CopyTo(buffSend, 2);
                    nLen = 6;
                    smsg = "Scale " + scaleID + " gets sequence number " + sequenceNumber;
                    processed = true;
                }
            }

            if (ShowInfo != null)
                ShowInfo(remotePoint, smsg);
            return processed;
        }
    }
}
