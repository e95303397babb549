/*
 * Exception that carries an ErrorStatusCode, uses the code's enum name as its message and can wrap
 * an inner exception.
 */
using System;

namespace RALRAREX.ClientService
{
    public class StatusCodeException : Exception
    {
        public ErrorStatusCode StatusCode;

        public StatusCodeException(Exception exc, ErrorStatusCode statusCode) 
            : base(statusCode.ToString(), exc)
        {
            StatusCode = statusCode;
        }
        
        public StatusCodeException(ErrorStatusCode statusCode) 
            : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Stored as short and numbered from zero in declaration order, so NoDevices is 6; reordering
    /// members changes the numbers.
    /// </summary>
    public enum ErrorStatusCode : short
    {
        InternalException = 0,
        NoCertificates,
        WrongPin,
        DeviceDisconnected,
        TooManyWrongPins,
        Timeout,
        NoDevices,
    }
}
