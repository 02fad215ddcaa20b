/*
 * Carries a request name, its data, a request number and a wait flag, stamped with the sending
 * process's id.
 */
using System;
using System.Diagnostics;

namespace Belnenex
{
    public class ServiceRequest
    {
        public string? Pid { get; set; }
        public string? Request { get; set; }
        public string? RequestData { get; set; }
        public uint requestNumber { get; set; }
        public bool Wait { get; set; }

        public ServiceRequest(string request, string requestdata, uint requestnumber, Boolean wait)
        {
            // The Pid is taken from the process that builds the request, stored as text.
            Pid = Process.GetCurrentProcess().Id.ToString();
            Request = request;
            RequestData = requestdata;
            requestNumber = requestnumber;
            Wait = wait;
        }

        /// <summary>
        /// Leaves every property at its default: null strings, zero number and false.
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
