using System;
using System.Net;

namespace Fish
{
    public class WebClientEx : WebClient
    {

        protected int _timeout;

        public WebClientEx()
            : base()
        {

        }

        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            // Every request built by this client gets a fixed 15000 ms timeout.
            result.Timeout = 15000;
            return result;
        }
    }
}
