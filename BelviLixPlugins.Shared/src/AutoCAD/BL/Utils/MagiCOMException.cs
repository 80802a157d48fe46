/*
 * Carries a failed server call's error code, the server's raw last-error text and the recorded
 * call string beside the message, with Source always set to BelviLix COM.
 */
using System;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    [Serializable]
    public class MagiCOMException : Exception
    {
        public int ErrorCode { get; private set;}
        public string CallString { get; private set; }
        public string LastError { get; private set; }
        public MagiCOMException(string message, int error_code, string last_error, string call_string) : base(message)
        {
            this.Source = "BelviLix COM";
            this.ErrorCode = error_code;
            this.CallString = call_string;
            this.LastError = last_error;
        }
    }
}
