namespace File
{
    using EPNetUtils.Attribute;

    public enum ZeroPhishingEventType
    {
        /// <summary>
        /// The string attribute is the display text for the event kind; the enum name itself is not
        /// what users see.
        /// </summary>
        [StringAttribute("Phishing Prevention")]
        Phishing,
        // The service's (012) name; Mono may name Phishing by it, so it carries the same key.
        [StringAttribute("Phishing Prevention")]
        ZeroPhishing = Phishing,

        [StringAttribute("Password Reuse")]
        PasswordReuse
    }
}
