// Stand-in for the maker's framework (GALREVAN.Framework.Common.DateTimeConverter): the current
// time of the configured time zone, given in UTC for storage.
namespace GALREVAN.Framework.Common
{
    public class DateTimeConverter
    {
        private readonly TimeZoneInfo _timeZone;

        public DateTimeConverter(TimeZoneInfo timeZone)
        {
            _timeZone = timeZone;
        }

        public DateTime ConvertNowToUtc()
        {
            var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);
            return TimeZoneInfo.ConvertTimeToUtc(localNow, _timeZone);
        }
    }
}
