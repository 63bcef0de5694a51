/*
 * Pairs one request string with its ResponseLine reply for display. The parameterless constructor
 * fills both with empty values so that ToString has text to work with. ToString joins the two
 * parts as "Request: ..." and "Response: ..." separated by CRLF.
 */
using Briderix.Mail;

namespace ImapCommands
{
    internal class CommandExchange
    {
        private string request;
        private ResponseLine response;

        public CommandExchange()
        {
            this.request = "";
            this.response = new ResponseLine("");
        }

        public CommandExchange(string request, ResponseLine response)
        {
            this.request = request;
            this.response = response;
        }

        public override string ToString()
        {
            return ("Request: " + this.request + "\r\nResponse: " + this.response.ToString());
        }

        public string Request
        {
            get
            {
                return this.request;
            }
        }

        public ResponseLine Response
        {
            get
            {
                return this.response;
            }
        }
    }
}
