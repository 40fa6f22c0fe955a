/*
 * Exception raised when an indicator, one of its regex patterns or its link to a rule fails
 * validation.
 */
using System;
namespace NGAV.Core.Exceptions
{
    public class IndicatorNotValidException : Exception
    {

        public IndicatorNotValidException()
        {

        }

        public IndicatorNotValidException(string message) : base(message)
        {


        }
    }
}
