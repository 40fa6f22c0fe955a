using System;
using System.ComponentModel;

namespace EPNetUtils.Helper
{
    public static class EnumHelper
    {
        /// <summary>
        /// The [Description] text of the enum value, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        /// <summary>
        /// The [String] key of the enum value, or its name when it has none.
        /// </summary>
        public static string GetEnumStringAttribute(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (Attribute.StringAttribute[])field.GetCustomAttributes(typeof(Attribute.StringAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Key : value.ToString();
        }
    }
}
