/*
 * Event data that pairs a text description of an error with the exception behind it; both are
 * fixed at construction.
 */
using System;
using System.Windows;

namespace PhotoBeamer
{
    public class ErrorEventArgs : EventArgs
    {
        public string Description { get; private set; }
        public Exception Exception { get; private set; }
        
        public ErrorEventArgs(string description, Exception e)
        {
            this.Description = description;
            this.Exception = e;
        }
    }
}
