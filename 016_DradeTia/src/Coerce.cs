using System;

namespace DradeTia
{
    /// <summary>
    /// Convert arbitrary data formats into actual data format
    /// </summary>
    public class Coerce
    {
        #region ==( Interface )==========================================================================
        /// <summary>
        /// Convert string to bool value
        /// </summary>
        /// <param name="Value">String to convert</param>
        /// <returns>
        /// True if string contains either '+' or '1' or 'true' or 'yes' (not case sensitive)
        /// False if string contains either '-' or '0' or 'false' or 'no' (not case sensitive)
        /// exception otherwise
        /// </returns>
        public static bool string_as_bool(string Value)
        {
            // check for True
            if ((string.Compare(Value, "+", true) == 0) ||
                (string.Compare(Value, "1", true) == 0) ||
                (string.Compare(Value, "true", true) == 0) ||
                (string.Compare(Value, "t", true) == 0) ||
                (string.Compare(Value, "yes", true) == 0) ||
                (string.Compare(Value, "y", true) == 0))
                return true;
            // check for False
            if ((string.Compare(Value, "-", true) == 0) ||
                (string.Compare(Value, "0", true) == 0) ||
                (string.Compare(Value, "false", true) == 0) ||
                (string.Compare(Value, "f", true) == 0) ||
                (string.Compare(Value, "no", true) == 0) ||
                (string.Compare(Value, "n", true) == 0))
                return false;
                // exception
            throw new ApplicationException(string.Format("Coerce::string_as_bool:  invalid parameter {0}", Value));
        }   // Coerce::string_as_bool
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Convert boolean value into its string representation
        /// </summary>
        /// <param name="Value">Boolean value</param>
        /// <returns>
        /// The resulting string will either contain "true" (if Value == true) or
        /// "false" (if Value == false)
        /// </returns>
        public static string bool_as_string(bool Value)
        {
            // Returns lowercase text, which string_as_bool parses back to the same value.
            return Value ? "true" : "false";
        }   // Coerce::bool_as_string
        #endregion // Interface

    }   // Coerce{}
}   // namespace
