using System;

namespace PhotoBeamer
{
    /// <summary>
    /// Carries the status of this app version that the image server reported.
    /// </summary>
    public class ApplicationVersionEventArgs : EventArgs
    {
        public Status Status { get; private set; }

        public ApplicationVersionEventArgs(Status status)
        {
            this.Status = status;
        }
    }
}
