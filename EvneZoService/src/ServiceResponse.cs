/*
 * Reply to a ServiceRequest. ServiceInterface accepts it only when returnCode is 0 and
 * requestNumber matches the request it sent.
 */
using Newtonsoft.Json;

//
// ServiceResponse - Service's response to UI's request.
//


namespace EvneZoService
{
    public class ServiceResponse
    {
        public uint requestNumber;
        public string responseData { get; set; }

        public int returnCode { get; set; }

        public ServiceResponse(uint requestnumber, int returncode, string responsedata)
        {
            this.requestNumber = requestnumber;
            this.returnCode = returncode;
            this.responseData = responsedata;
            
        }

        /// <summary>
        /// Used when Json.NET turns the reply text back into an object.
        /// </summary>
        public ServiceResponse()
        {

        }
    }
}
