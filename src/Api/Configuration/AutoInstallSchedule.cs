using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Intuit.Spc.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// The daily window, Start to End (HH:mm), in which downloaded updates may be installed
    /// </summary>
    public class AutoInstallSchedule
    {
        [XmlAttribute]
        public string Start { get; set; }

        [XmlAttribute]
        public string End { get; set; }

        public bool IsTimeWithinInstallSchedule(DateTime time)
        {
            TimeSpan start = TimeSpan.Parse(Start, CultureInfo.InvariantCulture);
            TimeSpan end = TimeSpan.Parse(End, CultureInfo.InvariantCulture);
            TimeSpan timeOfDay = time.TimeOfDay;

            // A window that passes midnight ends the next day
            if (start <= end)
            {
                return timeOfDay >= start && timeOfDay < end;
            }

            return timeOfDay >= start || timeOfDay < end;
        }

        public override string ToString()
        {
            return Start + "-" + End;
        }
    }
}
