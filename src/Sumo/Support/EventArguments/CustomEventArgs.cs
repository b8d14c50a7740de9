/*
 * Event argument types carry a message, a message plus an integer progress, or two strings.
 * ProgressEventArgs hands its message to the StringEventArgs constructor, and
 * DoubleStringEventArgs does not derive from EventArgs.
 */
using System;

namespace Sumo.Support.EventArguments
{
    class StringEventArgs : EventArgs
    {
        public string Message { get; set; }

        public StringEventArgs(string message)
        {
            this.Message = message;
        }
    }

    class ProgressEventArgs : StringEventArgs
    {
        public int Progress { get; set; }
        public ProgressEventArgs(string message, int progress) : base(message)
        {
            this.Progress = progress;
        }
    }

    class DoubleStringEventArgs
    {
        public string Msg1 { get; set; }
        public string Msg2 { get; set; }

        public DoubleStringEventArgs(string msg1, string msg2)
        {
            this.Msg1 = msg1;
            this.Msg2 = msg2;
        }
    }
}
