// Stand-in for the SAF server's type library, which can't be had here. It holds only the members
// that the parser calls, and a server that keeps the table BRAccountingYear in memory and answers
// the one query that DateExpr sends to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mellaria.SAF.SAFTypeLibNET
{
    /// <summary>
    /// The kind of record set that InitObject opens.
    /// </summary>
    public enum SAFRecordSetType { ISAM_RW }

    /// <summary>
    /// SAF Server interface
    /// </summary>
    public interface ISAFServer
    {
        /// <summary>
        /// Runs a query and returns its rows as a record set.
        /// </summary>
        SAFRecordSet InitObject(string sql, string arg2, string arg3, string arg4,
            SAFRecordSetType type);
    }

    /// <summary>
    /// The rows of BRAccountingYear that a query returned, with a current row.
    /// </summary>
    public class SAFRecordSet
    {
        private readonly List<DateTime> _rows;
        private int _current;

        internal SAFRecordSet(List<DateTime> rows)
        {
            _rows = rows;
        }

        /// <summary>
        /// Moves to the last row.
        /// </summary>
        public void LastRec()
        {
            _current = _rows.Count - 1;
        }

        /// <summary>
        /// The value of a field in the current row.
        /// </summary>
        public object get_Field(string name)
        {
            if (!string.Equals(name, "AccYearBegin", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Unknown field " + name);
            return _rows[_current];
        }
    }

    /// <summary>
    /// Stand-in server holding the table BRAccountingYear in memory.
    /// </summary>
    public class SAFServer : ISAFServer
    {
        private static readonly Regex AccYearQuery = new Regex(
            @"^SELECT TOP (\d+) AccYearBegin FROM BRAccountingYear WHERE AccYearBegin (>=|<) " +
            @"'(\d{8})'\s*ORDER BY AccYearBegin\s*(DESC)?\s*$", RegexOptions.IgnoreCase);

        private readonly List<DateTime> _accYearBegins;

        /// <summary>
        /// Creates the server with the AccYearBegin dates of its accounting years.
        /// </summary>
        public SAFServer(IEnumerable<DateTime> accYearBegins)
        {
            _accYearBegins = accYearBegins.ToList();
        }

        /// <summary>
        /// Runs the accounting-year query; any other query throws NotSupportedException.
        /// </summary>
        public SAFRecordSet InitObject(string sql, string arg2, string arg3, string arg4,
            SAFRecordSetType type)
        {
            var match = AccYearQuery.Match(sql);
            if (!match.Success)
                throw new NotSupportedException("Query not supported: " + sql);

            var date = DateTime.ParseExact(match.Groups[3].Value, "yyyyMMdd",
                CultureInfo.InvariantCulture);
            var rows = _accYearBegins.Where(d => match.Groups[2].Value == ">=" ? d >= date : d < date);
            rows = match.Groups[4].Success ? rows.OrderByDescending(d => d) : rows.OrderBy(d => d);
            return new SAFRecordSet(rows.Take(int.Parse(match.Groups[1].Value)).ToList());
        }
    }
}
