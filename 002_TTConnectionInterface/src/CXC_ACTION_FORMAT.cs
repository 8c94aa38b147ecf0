/*
 * Holds one action's format settings as plain get/set properties, which TTConnection.cxcGetFormats
 * fills one field at a time from a 28-byte native record.
 */
namespace TTConnectionInterface
{
    public class CXC_ACTION_FORMAT
    {
        /// <summary>
        /// The native record stores this value as a raw 32-bit integer that is cast to the enum, so
        /// a number with no named member is kept unchanged.
        /// </summary>
        public enum CXC_FORMAT
        {
            NONE = 0x00000000,
            FULL = 0x00000001,
            PERCENTAGE = 0x00000002,
            BOOLEAN = 0x00000003,
        }

        private int maskValid;
        private int  maskChanged;
        private CXC_FORMAT eType;
        private float nScaleMin;
        private float nScaleMax;
        private float nThreshold1;
        private float nThreshold2;

        public int MaskValid { get => maskValid; set => maskValid = value; }
        public int MaskChanged { get => maskChanged; set => maskChanged = value; }
        public CXC_FORMAT EType { get => eType; set => eType = value; }
        public float NScaleMin { get => nScaleMin; set => nScaleMin = value; }
        public float NScaleMax { get => nScaleMax; set => nScaleMax = value; }
        public float NThreshold1 { get => nThreshold1; set => nThreshold1 = value; }
        public float NThreshold2 { get => nThreshold2; set => nThreshold2 = value; }
    }
}
