/*
 * Declares an exception type derived from SystemException that carries only a message.
 */
using System;

namespace Camera
{
    public class CameraSDKException : SystemException
    {
        /// <summary>
        /// Passes the message straight to the SystemException base constructor.
        /// </summary>
        public CameraSDKException(string message)
            : base(message)
        {
        }
    }
}
