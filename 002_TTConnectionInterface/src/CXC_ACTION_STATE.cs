/*
 * Holds one decoded 16-byte state record from TTConnection.cxcGetStates.
 */
namespace TTConnectionInterface
{
    public class CXC_ACTION_STATE
    {
        public float nLast;
        public float nMin;
        public float nMax;
        public int cSpan;
    }
}
