/*
 * Plain record of one archived reading: a timestamp, an integer reason code and five on/off sensor
 * states, with a tilde-separated text form that also serves as its identity when records are
 * compared.
 */
using System;

namespace ZenleRa.Windows.Service.Model
{
    public class ArchiveData
    {
        DateTime time;
        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        int reason;
        public int Reason
        {
            get { return reason; }
            set { reason = value; }
        }

        bool sensor1;
        public bool Sensor1
        {
            get { return sensor1; }
            set { sensor1 = value; }
        }

        bool sensor2;
        public bool Sensor2
        {
            get { return sensor2; }
            set { sensor2 = value; }
        }

        bool sensor3;
        public bool Sensor3
        {
            get { return sensor3; }
            set { sensor3 = value; }
        }

        bool sensor4;
        public bool Sensor4
        {
            get { return sensor4; }
            set { sensor4 = value; }
        }

        bool sensor5;
        public bool Sensor5
        {
            get { return sensor5; }
            set { sensor5 = value; }
        }

        /// <summary>
        /// ArchiveDataComparer relies on this text; the time uses the current culture's default
        /// DateTime pattern, which shows no fractions of a second.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}~{1}~{2}~{3}~{4}~{5}~{6}", Time, Reason, Sensor1, Sensor2, Sensor3, Sensor4, Sensor5);
        }
    }
}
