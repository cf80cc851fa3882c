namespace DralaRex.SequenceNumberManager
{
    public interface IGenerateSequenceNumber
    {
        int GenerateSequenceNumber(int storeID);
    }
}
