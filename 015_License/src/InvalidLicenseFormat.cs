/*
 * Declares an exception type that adds nothing to Exception.
 */
using System;

namespace License
{
    public class InvalidLicenseFormat : Exception
    {

    }
}
