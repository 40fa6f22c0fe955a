// Stand-in for Telemetry.TelemetryData, one record of the telemetry client.
using System;

namespace Telemetry
{
    public class TelemetryData
    {
        public Enum type;
        public string ck;
        public int intField2;
        public int intField3;
        public int intField4;
        public int intField5;
        public string strField6;
        public string strField7;
        public string strField8;
        public string strField9;
        public string strField10;
        public string metaData1;
        public string metaData2;

        public TelemetryData(Enum type)
        {
            this.type = type;
        }
    }
}
