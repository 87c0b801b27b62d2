/*
 * Carries the text of one log message raised by the FTP client.
 */
using System;

namespace egFtp {
    public class LogEventArgs : EventArgs {
        public string Message;
        public LogEventArgs(string message) {
            this.Message = message;
        }
    }
}
