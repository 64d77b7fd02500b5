using System;
using System.Globalization;

namespace PanelPasswordProtection
{
    /// <summary>
    /// One property of the unit and its value. The property is the "sub.name" key that
    /// Property.getSubAndName() gives, such as "audio.speaker-volume".
    /// </summary>
    public class CoreMessage
    {
        private String mProperty;
        private String mValue;

        public CoreMessage(String property, String value)
        {
            mProperty = property;
            mValue = value;
        }

        public String getProperty()
        {
            return mProperty;
        }

        public String getValue()
        {
            return mValue;
        }

        public Boolean getValueBoolean()
        {
            return "1".Equals(mValue);
        }

        /// <summary>
        /// Numbers are read in the invariant culture; a value that is not a number reads as 0, so
        /// one bad value never ends the receive thread.
        /// </summary>
        public Double getValueDouble()
        {
            Double d;
            return Double.TryParse(mValue, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        public int getValueInt()
        {
            int i;
            return int.TryParse(mValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
        }

        public static String getStringFromBoolean(Boolean b)
        {
            return b ? "1" : "0";
        }

        public static String getStringFromDouble(Double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        public static String getStringFromInt(int i)
        {
            return i.ToString(CultureInfo.InvariantCulture);
        }
    }
}
