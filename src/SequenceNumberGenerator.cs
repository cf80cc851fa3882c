using System.Collections.Generic;

namespace DralaRex.SequenceNumberManager
{
    /// <summary>
    /// Counts 1, 2, 3... for each store; one instance serves every thread.
    /// </summary>
    public class SequenceNumberGenerator : IGenerateSequenceNumber
    {
        private Dictionary<int, int> _lastNumbers = new Dictionary<int, int>();

        public int GenerateSequenceNumber(int storeID)
        {
            lock (_lastNumbers)
            {
                int number;
                _lastNumbers.TryGetValue(storeID, out number);
                _lastNumbers[storeID] = ++number;
                return number;
            }
        }
    }
}
