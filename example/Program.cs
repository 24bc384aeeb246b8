// The library's example: evaluates a formula, or computes a date with --date.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mellaria.SAF.SAFParser;
using Mellaria.SAF.SAFTypeLibNET;

namespace Mellaria.SAF.Example
{
    /// <summary>
    /// Resolves names to the values given as NAME=VALUE; MAX returns the largest argument.
    /// </summary>
    internal class Callback : ISAFParserCallback
    {
        /// <summary>
        /// Keys ignore case, so PRICE=2 and price=3 name the same entry and the later assignment
        /// wins.
        /// </summary>
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Callback(IEnumerable<string> assignments)
        {
            foreach (var assignment in assignments)
            {
                // Only the first '=' splits, so in A=B=C the name is A and the value is B=C.
                var i = assignment.IndexOf('=');
                _values[assignment.Substring(0, i)] = assignment.Substring(i + 1);
            }
        }

        /// <summary>
        /// MAX is matched case-sensitively and returns the largest argument as a decimal parsed in
        /// invariant culture. Any other name is looked up without regard to case. A value that
        /// parses as a number is returned as a decimal, for example RATE=1,000.5 gives 1000.5
        /// because the invariant culture reads the comma as a thousands separator. Any other value,
        /// such as abc, is returned as a string.
        /// </summary>
        public object ComputeFunction(string name, params string[] paramValues)
        {
            if (name == "MAX")
                return paramValues.Max(p => decimal.Parse(p, CultureInfo.InvariantCulture));

            string value;
            if (!_values.TryGetValue(name, out value))
                throw new ArgumentException("No value given for " + name);

            decimal num;
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out num))
                return num;
            return value;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // && binds tighter than ||, so usage is shown when there are no arguments, or when
            // --date is not followed by exactly two more.
            if (args.Length == 0 || args[0] == "--date" && args.Length != 3)
            {
                Console.WriteLine("Usage: EXPRESSION [NAME=VALUE ...] | --date YYYY-MM-DD EXPRESSION");
                return 2;
            }

            Parser parser;
            string result;
            if (args[0] == "--date")
            {
                // Accounting years begin on 1 July of each year from 2000 to 2040.
                var dateExpr = new DateExpr
                {
                    SAFServer = new SAFServer(
                        Enumerable.Range(2000, 41).Select(year => new DateTime(year, 7, 1)))
                };
                // The date must match yyyy-MM-dd exactly, for example 2026-03-18.
                var refDate = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                result = dateExpr.ComputeDate(refDate, args[2])
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                parser = dateExpr;
            }
            else
            {
                // Every argument after the expression is read as a NAME=VALUE assignment.
                var expression = new Expression(new Callback(args.Skip(1)));
                // The invariant culture always prints '.' as the decimal point.
                result = expression.Evaluate(args[0]).ToString(CultureInfo.InvariantCulture);
                parser = expression;
            }

            // Both branches leave their evaluator in parser, so a single IsError check covers both
            // modes. On error the computed result is not printed and the exit code is 1.
            if (parser.IsError)
            {
                Console.WriteLine("Error: " + parser.ErrMsg);
                return 1;
            }
            Console.WriteLine(result);
            return 0;
        }
    }
}
