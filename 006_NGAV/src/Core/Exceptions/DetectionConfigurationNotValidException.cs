/*
 * Exception type for a detection configuration judged not valid, created with or without a
 * message.
 */
using System;

namespace NGAV.Core.Exceptions
{
    public class DetectionConfigurationNotValidException : Exception
    {

        public DetectionConfigurationNotValidException()
        {

        }

        public DetectionConfigurationNotValidException(string message) : base(message)
        {


        }
    }
}
