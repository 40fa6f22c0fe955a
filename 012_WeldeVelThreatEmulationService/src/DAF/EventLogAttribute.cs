namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using System;

    /// <summary>
    /// Only one Order per property. Ordering needs exactly one instance, because First() throws if
    /// it is missing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class EventLogAttribute : Attribute
    {
        private int _order;
        /// <summary>
        /// Order is to determine the position of the property among the log fields.
        /// </summary>
        public int Order
        {
            get
            {
                return _order;
            }

            set
            {
                _order = value;
            }
        }

        /// <summary>
        /// The value is not checked for uniqueness or range. Callers must keep numbers distinct
        /// across the whole inheritance chain.
        /// </summary>
        public EventLogAttribute(int Order)
        {
            this.Order = Order;
        }
    }
}
