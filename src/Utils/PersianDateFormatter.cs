/*
 * Formats numbers and dates for Persian display. Each formatter builds its text with
 * string.Format, then ToPersianDigits swaps the ten digit strings for their counterparts.
 * GetCurrentPersianDateString reads today's date from PersianCalendar, uses GetPersianDayWord for
 * the day, and takes the month name from a table whose index equals the month number.
 */
using System;

namespace talrorix.Utils
{
    public static class PersianDateFormatter
    {
        /// <summary>
        /// تبدیل اعداد انگلیسی به فارسی
        /// </summary>
        public static string ToPersianDigits(string text)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(text))
                return text;

            string[] en = new[] { baa.cjg.bz(), baa.cjg.ak(), baa.cjg.CA(), baa.cjg.eH(), baa.cjg.Ca(), baa.cjg.CB(), baa.cjg.Cb(), baa.cjg.CC(), baa.cjg.Cc(), baa.cjg.CD() };
            string[] fa = new[] { baa.cjg.Jd(), baa.cjg.JE(), baa.cjg.Je(), baa.cjg.JF(), baa.cjg.Jf(), baa.cjg.JG(), baa.cjg.Jg(), baa.cjg.JH(), baa.cjg.Jh(), baa.cjg.JI() };

            // The ten replacements run in index order on the whole string, each working on the
            // output of the one before.
            for (int i = 0; i < 10; i++)
            {
                text = text.Replace(en[i], fa[i]);
            }

            return text;
        }

        /// <summary>
        /// تبدیل ثانیه به فرمت زمان فارسی
        /// </summary>
        public static string FormatTime(double totalSeconds)
        {
            // Fractions are truncated at every step; e.g. 3725.9 s gives hours 1, minutes
            // (125.9/60) → 2, seconds (5.9) → 5.
            int hours = (int)(totalSeconds / 3600);
            int minutes = (int)((totalSeconds % 3600) / 60);
            int seconds = (int)(totalSeconds % 60);

            return ToPersianDigits(string.Format(baa.cjg.aHT(), hours, minutes, seconds));
        }

        /// <summary>
        /// تبدیل روز به متن فارسی
        /// </summary>
        public static string GetPersianDayWord(int day)
        {
            // Index 0 is a placeholder, so day numbers 1–31 map straight onto their entries
            // without subtracting 1.
            string[] names = new[]
            {
                baa.cjg.k(), baa.cjg.aGB(), baa.cjg.aGb(), baa.cjg.aGc(), baa.cjg.aGd(), baa.cjg.aGe(), baa.cjg.aGf(), baa.cjg.aGg(), baa.cjg.aGh(), baa.cjg.aGi(), baa.cjg.aGj(), baa.cjg.aGk(), baa.cjg.aGl(), baa.cjg.aGm(), baa.cjg.aGn(), baa.cjg.aGo(), baa.cjg.aGp(), baa.cjg.aGq(), baa.cjg.aGr(), baa.cjg.aGs(), baa.cjg.aGt(), baa.cjg.aHt(), baa.cjg.aHU(), baa.cjg.aHu(), baa.cjg.aHV(), baa.cjg.aHv(), baa.cjg.aHW(), baa.cjg.aHw(), baa.cjg.aHX(), baa.cjg.aHx(), baa.cjg.aGu(), baa.cjg.aHY()
            };
            // Any day outside 1–31, including 0 and negatives, falls back to plain digits, which
            // the caller may then convert.
            if (day >= 1 && day <= 31)
                return names[day];
            return day.ToString();
        }

        /// <summary>
        /// دریافت تاریخ فعلی به فارسی
        /// </summary>
        public static string GetCurrentPersianDateString()
        {
            // The local clock (DateTime.Now) is used, so the date follows the machine's time zone.
            var pc = new System.Globalization.PersianCalendar();
            var now = DateTime.Now;
            int year = pc.GetYear(now);
            int month = pc.GetMonth(now);
            int day = pc.GetDayOfMonth(now);

            // The 13-entry table starts with a placeholder, because PersianCalendar.GetMonth
            // returns 1–12.
            string[] months = new[]
            {
                baa.cjg.k(), baa.cjg.CZ(), baa.cjg.Cz(), baa.cjg.cA(), baa.cjg.ca(), baa.cjg.cB(), baa.cjg.cb(), baa.cjg.cC(), baa.cjg.cc(), baa.cjg.cD(), baa.cjg.cd(), baa.cjg.cE(), baa.cjg.ce()
            };

            string dayWord = GetPersianDayWord(day);
            string monthName = months[month];

            // The year goes in as a number, and its digits are converted here together with any
            // digits in the other parts.
            return ToPersianDigits(string.Format(baa.cjg.aHy(), dayWord, monthName, year));
        }
    }
}
