/*
 * Holds one sensor's state as plain mutable values: an index, a name, and five readings (temp,
 * hum, surfaceTemp, co, latency), each paired with an int alarm field. Every property reads or
 * writes its backing field directly with no checks, so callers may set and read them in any order.
 */
namespace QuaneVex.Agents.KentixAlarmManagerAgent
{
    /// <summary>
    /// Each reading has its own alarm value, and the class never derives an alarm from its reading,
    /// so the two can disagree unless the caller sets both.
    /// </summary>
    public class AlarmSensorElement
    {
        /// <summary>
        /// Starts at -1, so an instance whose Index was never assigned can be told apart from one
        /// set to 0 or above.
        /// </summary>
        private int index = -1;
        private string name = string.Empty;
        /// <summary>
        /// Every double reading starts at -1 and every alarm field at 0 until a setter assigns
        /// them.
        /// </summary>
        private double temp = -1;
        private int tempAlarm = 0;
        private double hum = -1;
        private int humAlarm = 0;
        private double surfaceTemp = -1;
        private int surfaceTempAlarm = 0;
        private double co = -1;
        private int coAlarm = 0;
        private double latency = -1;
        private int latencyAlarm = 0;

        /// <summary>
        /// Any int is accepted, including negative values.
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }

            set
            {
                index = value;
            }
        }

        /// <summary>
        /// A null assigned here is stored as is, replacing the empty-string default.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        /// <summary>
        /// There is no range check, so a real reading of -1 looks the same as the unassigned
        /// default.
        /// </summary>
        public double Temp
        {
            get
            {
                return temp;
            }

            set
            {
                temp = value;
            }
        }

        public int TempAlarm
        {
            get
            {
                return tempAlarm;
            }

            set
            {
                tempAlarm = value;
            }
        }

        public double Hum
        {
            get
            {
                return hum;
            }

            set
            {
                hum = value;
            }
        }

        public int HumAlarm
        {
            get
            {
                return humAlarm;
            }

            set
            {
                humAlarm = value;
            }
        }

        public double SurfaceTemp
        {
            get
            {
                return surfaceTemp;
            }

            set
            {
                surfaceTemp = value;
            }
        }

        public int SurfaceTempAlarm
        {
            get
            {
                return surfaceTempAlarm;
            }

            set
            {
                surfaceTempAlarm = value;
            }
        }

        public double Co
        {
            get
            {
                return co;
            }

            set
            {
                co = value;
            }
        }

        public int CoAlarm
        {
            get
            {
                return coAlarm;
            }

            set
            {
                coAlarm = value;
            }
        }

        /// <summary>
        /// Like the other readings, this is set independently of LatencyAlarm.
        /// </summary>
        public double Latency
        {
            get
            {
                return latency;
            }

            set
            {
                latency = value;
            }
        }

        public int LatencyAlarm
        {
            get
            {
                return latencyAlarm;
            }

            set
            {
                latencyAlarm = value;
            }
        }
    }
}
