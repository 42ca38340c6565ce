using System;

public class FileMetadata
{
    public enum Type
        {
            File = '\0', Directory = '/', Executable = '*', Socket = '=', Doors = '>', Fifos = '|',
        }

        /// <summary>
        /// Relative path for the file.
        /// </summary>
        public string relativePath;

        /// <summary>
        /// Describes the type of file from the above enum
        /// </summary>
        public Type type;

        /// <summary>
        /// The stored UTC time's date for when the file was created, from another timezone.
        /// </summary>
        public System.DateTime date;

        /// <summary>
        /// The stored checksum of the file.
        /// </summary>
        public string checksum;

        /// <summary>
        /// The stored storage size of the file, in bytes.
        /// </summary>
        public long bytes;

        /// <summary>
        /// Creates file metadata from values
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        /// <param name="timezone"></param>
        /// <param name="checksum"></param>
        /// <param name="bytes"></param>
        public FileMetadata(string relativePath, char type, int year, int month, int day, int hour, int minute, int second, TimeSpan timezone, string checksum, long bytes)
            : this(relativePath, (Type)type, TimeZoneInfo.ConvertTimeToUtc(new DateTime(year, month, day, hour, minute, second), TimeZoneInfo.CreateCustomTimeZone(timezone.TotalMinutes.ToString(), timezone, null, null)), checksum, bytes)
        {
        }

        /// <summary>
        /// Creates file metadata from the text of a build.meta line (see ToString)
        /// </summary>
        public FileMetadata(string relativePath, string type, string year, string month, string day, string hour, string minute, string second, string timezone, string checksum, string bytes)
            : this(relativePath, TypeFromText(type), int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour), int.Parse(minute), int.Parse(second), TimezoneFromText(timezone), ChecksumFromText(checksum), long.Parse(bytes))
        {
        }

        /// <summary>
        /// Creates file metadata from the text of a build.meta line, without a date
        /// </summary>
        public FileMetadata(string relativePath, string type, string checksum, string bytes)
            : this(relativePath, TypeFromText(type), ChecksumFromText(checksum), long.Parse(bytes))
        {
        }

        static char TypeFromText(string type) => string.IsNullOrEmpty(type) ? '\0' : type[0];

        static string ChecksumFromText(string checksum) => string.IsNullOrEmpty(checksum) ? null : checksum;

        // "+0200", "-0430"
        static TimeSpan TimezoneFromText(string timezone) => new TimeSpan(int.Parse(timezone.Substring(1, 2)), int.Parse(timezone.Substring(3, 2)), 0) * (timezone[0] == '-' ? -1 : 1);

        /// <summary>
        /// Creates file metadata from values, without a date
        /// </summary>
        /// <param name="checksum"></param>
        /// <param name="bytes"></param>
        public FileMetadata(string relativePath, char type, string checksum, long bytes)
            : this(relativePath, (Type)type, new System.DateTime(), checksum, bytes)
        {
            
        }

        /// <summary>
        /// Creates file metadata from type and metadata
        /// </summary>
        /// <param name="type"></param>
        /// <param name="date"></param>
        /// <param name="checksum"></param>
        /// <param name="bytes"></param>
        public FileMetadata(string relativePath, Type type, System.DateTime date, string checksum, long bytes)
        {
            this.relativePath = relativePath;
            this.type = type;
            this.date = date;
            this.checksum = checksum;
            this.bytes = bytes;
        }

        /// <summary>
        /// Turns the file data to it's string presentation to match up with the git files like so:
        /// "[ 292 2020-6-22 2:36:53-0400 f9a9400e92be7814f65c1f88ae343ced79ffc849]  assets/shaders/Blinn-Phong.shader"
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string bytesWithSpaces = "";
            { //a scope is used because we don't need to keep these variables
                int remainingSpaces = Math.Max(0, 12 - this.bytes.ToString().Length);
                for (int i = 0; i < remainingSpaces; i++)
                    bytesWithSpaces += " ";
            }

            System.DateTime date = this.date;
            date = TimeZoneInfo.ConvertTimeFromUtc(date, TimeZoneInfo.Local);

            TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(date);
            string localTimeZone = (utcOffset.TotalHours >= 0 ? "+" : "-") + Math.Abs(utcOffset.Hours).ToString("00") + Math.Abs(utcOffset.Minutes).ToString("00");
            string checksum = this.checksum != null ? this.checksum : "                                                                ";

            return string.Format("[ {0}{1} {2}-{3}-{4} {5}:{6}:{7}{8} {9}]  {10}{11}",
                bytesWithSpaces, bytes, date.Year.ToString("0000"), date.Month.ToString("00"), date.Day.ToString("00"), // 0, 1, 2, 3
                date.Hour.ToString("00"), date.Minute.ToString("00"), date.Second.ToString("00"), localTimeZone, checksum, this.relativePath, (char)this.type);
        }
    }
