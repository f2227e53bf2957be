/*
 * Plain holder pairing a date string with a time string, filled by the two-argument constructor or
 * by setters.
 */
namespace Belrotor.PcPos.Core
{
    public class PosDateTime
    {
        public string Date { get; set; }

        public string Time { get; set; }

        public PosDateTime()
        {

        }

        public PosDateTime(string date, string time)
        {
            Date = date;
            Time = time;
        }
    }
}
