/*
 * Carries a request number, a return code and response text. The parameterless constructor leaves
 * the text null and both numbers zero.
 */
using System;

namespace Belnenex
{
    public class ServiceResponse
    {
        public uint requestNumber = 0;
        public String responseData { get; set; }
        public int returnCode { get; set; }

        public ServiceResponse(uint requestnumber, Int32 returncode, String responsedata)
        {
            requestNumber = requestnumber;
            returnCode = returncode;
            responseData = responsedata;
        }
        public ServiceResponse()
        {

        }
    }
}
