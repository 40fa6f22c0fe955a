namespace ARActivityDetection
{
    /// <summary>
    /// Holds all the string ONLY constants
    /// </summary>
    public class Constants
    {
        public const string DefaultPublicSID = "S-1-1-1";
    }
}
