// Stand-in for Microsoft.WindowsCE.Forms.ResponseSubmittedEventArgs: the link a user chose in a
// Notification.
using System;

namespace Microsoft.WindowsCE.Forms
{
    public class ResponseSubmittedEventArgs : EventArgs
    {
        private string response;

        public ResponseSubmittedEventArgs(string response)
        {
            this.response = response;
        }

        public string Response
        {
            get { return response; }
        }
    }
}
