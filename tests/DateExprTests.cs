/*
 * Tests DateExpr.ComputeDate by checking its results against a fixed reference date, 18 March
 * 2026, and against a server whose accounting years begin on 1 July of each year from 2000 to
 * 2040. The ComputeDate helper builds a new DateExpr for each text and fails on any error.
 * AssertError uses a DateExpr with no SAFServer and expects the default date, IsError and a
 * non-empty message. The cases cover unit words in English, Estonian and single letters, signs and
 * parentheses, starts of the current period, and fiscal years counted from the AccYearBegin table.
 */
using System;
using System.Linq;
using Mellaria.SAF.SAFParser;
using Mellaria.SAF.SAFTypeLibNET;
using Xunit;

namespace Mellaria.SAF.SAFParser.Tests
{
    public class DateExprTests
    {
        /// <summary>
        /// Relative results stay repeatable only while they start from this constant; the today and
        /// current tests compare against DateTime.Today instead.
        /// </summary>
        private static readonly DateTime RefDate = new DateTime(2026, 3, 18);

        private static DateTime ComputeDate(string text)
        {
            // The 41 rows put AccYearBegin dates both before and after the reference date, so
            // positive and negative fiscal counts both find a row.
            var dateExpr = new DateExpr
            {
                SAFServer = new SAFServer(
                    Enumerable.Range(2000, 41).Select(year => new DateTime(year, 7, 1)))
            };
            var result = dateExpr.ComputeDate(RefDate, text);
            // The failure message joins the input text and ErrMsg, so a failing case names both.
            Assert.False(dateExpr.IsError, text + ": " + dateExpr.ErrMsg);
            return result;
        }

        private static void AssertError(string text)
        {
            var dateExpr = new DateExpr();
            // On error ComputeDate gives default(DateTime), which is 1 January of year 1.
            Assert.Equal(default(DateTime), dateExpr.ComputeDate(RefDate, text));
            Assert.True(dateExpr.IsError, text);
            Assert.NotEqual("", dateExpr.ErrMsg);
        }

        [Fact]
        public void ComputesDate()
        {
            // The day of month is kept: 18 March plus 2 months is 18 May.
            Assert.Equal(new DateTime(2026, 5, 18), ComputeDate("2 months"));
        }

        [Fact]
        public void AddsFiscalYears()
        {
            // The expected 2 July 2027 is one day after the table's 1 July 2027 row.
            Assert.Equal(new DateTime(2027, 7, 2), ComputeDate("2 fiscal"));
        }

        [Fact]
        public void ReadsUnitsInEnglishEstonianAndLetters()
        {
            Assert.Equal(new DateTime(2026, 3, 21), ComputeDate("3 days"));
            // Two weeks are 14 days: 18 March plus 14 is 1 April.
            Assert.Equal(new DateTime(2026, 4, 1), ComputeDate("2 nädalat"));
            // Each T counts 10 days here: 18 March plus 20 days is 7 April.
            Assert.Equal(new DateTime(2026, 4, 7), ComputeDate("2 T"));
            Assert.Equal(new DateTime(2026, 9, 18), ComputeDate("2 kvartal"));
            Assert.Equal(new DateTime(2027, 3, 18), ComputeDate("1 a"));
            // A number with no unit counts days: 18 March becomes 19 March.
            Assert.Equal(new DateTime(2026, 3, 19), ComputeDate("1"));
        }

        [Fact]
        public void AppliesSignsParenthesesAndBareUnits()
        {
            Assert.Equal(new DateTime(2026, 3, 15), ComputeDate("- 3 days"));
            // Terms apply left to right: 18 April minus 1 day is 17 April.
            Assert.Equal(new DateTime(2026, 4, 17), ComputeDate("1 month - 1 day"));
            // A parenthesized count applies to the unit after it, so (1 + 2) p is 3 days.
            Assert.Equal(new DateTime(2026, 3, 21), ComputeDate("(1 + 2) p"));
            // A unit with no number counts once.
            Assert.Equal(new DateTime(2026, 4, 18), ComputeDate("+ month"));
        }

        [Fact]
        public void StartsFromTodayAndCurrentPeriod()
        {
            var today = DateTime.Today;
            Assert.Equal(today.AddDays(1), ComputeDate("today + 1 day"));
            Assert.Equal(today, ComputeDate("täna"));
            Assert.Equal(new DateTime(today.Year, today.Month, 1), ComputeDate("current month"));
            // A week starts on Monday, so the result lies 0 to 6 days before today.
            var monday = ComputeDate("CURRENT WEEK");
            Assert.Equal(DayOfWeek.Monday, monday.DayOfWeek);
            Assert.InRange((today - monday).Days, 0, 6);
            Assert.Equal(new DateTime(today.Year, 1, 1), ComputeDate("current year"));
            var quarter = ComputeDate("current kvartal");
            Assert.Equal(1, quarter.Day);
            // Quarters start in months 1, 4, 7 and 10, and each of these gives 1 when taken modulo
            // 3.
            Assert.Equal(1, quarter.Month % 3);
            Assert.InRange(today.Month - quarter.Month, 0, 2);
            var decade = ComputeDate("current dekaad");
            Assert.Contains(decade.Day, new[] { 1, 11, 21 });
            // The third period runs from day 21 to day 31, so today can be up to 10 days after its
            // start.
            Assert.InRange(today.Day - decade.Day, 0, 10);
        }

        [Fact]
        public void ReportsErrors()
        {
            AssertError("current xyz");
            AssertError("today + today");
        }

        [Fact]
        public void SubtractsFiscalYears()
        {
            // As with 2 fiscal, the result is one day after a table row, here 1 July 2025.
            Assert.Equal(new DateTime(2025, 7, 2), ComputeDate("-1 finantsaasta"));
        }
    }
}
