namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using EPNetDAF;

    /// <summary>
    /// Fixed identity of an event, set once at construction. Its values are passed to the server
    /// separately from the ordered property fields.
    /// </summary>
    public class LogHeader
    {
        /// <summary>
        /// The product name.
        /// Mandatory.
        /// </summary>
        public readonly string ProductName;

        /// <summary>
        /// The Event ID.
        /// Mandatory.
        /// </summary>
        public readonly int EventId;

        /// <summary>
        /// Name of the event.
        /// Mandatory.
        /// </summary>
        public readonly string EventName;

        /// <summary>
        /// Product description.
        /// Optional.
        /// </summary>
        public readonly string ProductDescription;

        /// <summary>
        /// Log severity
        /// Optional.
        /// </summary>
        public readonly LogConvertorSeverity Severity;

        /// <summary>
        /// The description defaults to an empty string and the severity to LCS_LOW when omitted.
        /// Null arguments are stored as given.
        /// </summary>
        public LogHeader(string productName, int eventId, string eventName, string description = "", LogConvertorSeverity severity = LogConvertorSeverity.LCS_LOW)
        {
            ProductName = productName;
            ProductDescription = description;
            EventId = eventId;
            EventName = eventName;
            Severity = severity;
        }

        public override string ToString()
        {
            // Used as the prefix of the debug line written after each send.
            return string.Format("product_name: {0}, product_description: {1}, event_name: {2}, event_id: {3}, severity: {4}", ProductName, ProductDescription, EventName, EventId, Severity);
        }
    }
}
