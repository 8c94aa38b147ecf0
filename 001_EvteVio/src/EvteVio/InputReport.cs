namespace EvteVio
{
    /// <summary>
    /// One line read from a COM device, as bytes. Devices derive from it to parse the line.
    /// </summary>
    public class InputReport
    {
        protected byte[] Buffer { get; private set; }

        public virtual void SetData(byte[] data)
        {
            Buffer = data;
        }
    }
}
