using System;

namespace EvteVio
{
    /// <summary>
    /// One sample of a board read over a COM port; IsError marks a faulty one.
    /// </summary>
    public class NewMBPDataEventArgs : EventArgs
    {
        public NewMBPDataEventArgs(int x, int y, bool isError)
        {
            X = x;
            Y = y;
            IsError = isError;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public bool IsError { get; private set; }
    }
}
