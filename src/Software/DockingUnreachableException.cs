namespace Software
{
    /// <summary>
    /// Thrown by Ymodem1 when the docking station cancels the transfer or refuses a block too often.
    /// </summary>
    public class DockingUnreachableException : Exception
    {
        public DockingUnreachableException(string message) : base(message)
        {
        }
    }
}
