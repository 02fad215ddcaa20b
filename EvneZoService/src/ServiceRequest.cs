using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

//
// ServiceRequest - sent from UI to Service.  Service will respond with serviceResponse
// 


namespace EvneZoService
{
    /// <summary>
    /// JSON body that is sent for each request. The property names form the wire format, so
    /// renaming one changes what the service receives.
    /// </summary>
    public class ServiceRequest
    {
        // We always expect to use the same pipename and the call/response sequence is always from the client
        // so no need to bother with the pipename

        public string Pid { get; set; }            // For debug: Which instance of the client did this come from?
        public string Request { get; set; }        // See list of Requests.
        public string RequestData { get; set; }    // Optional argument for the request.
        /// <summary>
        /// Lower-case name on purpose. The service echoes this value in
        /// ServiceResponse.requestNumber, and ServiceInterface rejects replies that do not match.
        /// </summary>
        public uint requestNumber { get; set; }    // Used for trace/debug

        public bool Wait { get; set; }             // Tells the service do not yield until request is complete.  
                                                   //   This might impact the service experience but need to ensure
                                                   //   some requests are not too quick, like startup or install requests.

        public ServiceRequest(string request, string requestdata, uint requestnumber, bool wait)
        {
            // Process id as a string, captured when the request is built.
            Pid = Process.GetCurrentProcess().Id.ToString();
            Request = request;
            RequestData = requestdata;
            this.requestNumber = requestnumber;
            this.Wait = wait;
        }

        /// <summary>
        /// Parameterless constructor for deserialization. All properties are left at their
        /// defaults.
        /// </summary>
        public ServiceRequest()
        {

        }
        public uint GetRequestNumber()
        {
            return requestNumber;
        }

    }
}
