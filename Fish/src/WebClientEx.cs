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
            // A request gets the client's Timeout, or 15000 ms when none is set.
            result.Timeout = Timeout != 0 ? Timeout : 15000;
            return result;
        }
    }
}
