/*
 * Evaluates date arithmetic such as a start date followed by signed amounts with units, and
 * returns a DateTime. ComputeDate tokenizes through the base Parser. It then either takes a
 * leading date constant or seeds the expression with the reference date and an implied plus.
 * AdditiveExpression, DateTypeExpression and UnaryExpression push operands onto the shared
 * TokenStack and fold each plus or minus with Compute. A number followed by a unit word is tagged
 * with a canonical unit in OpModifier, and AddDate applies it, querying the accounting-year table
 * through SAFServer for fiscal years. Errors set IsError and ErrMsg and yield default(DateTime).
 */
using System;
using Mellaria.SAF.SAFTypeLibNET;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// Recursive descent parser for calculating date expression
    /// </summary>
    public class DateExpr : Parser
    {
        /// <summary>
        /// SAF Server interface
        /// </summary>
        public ISAFServer SAFServer { private get; set; }

        /// <summary>
        /// Computes expression
        /// </summary>
        /// <param name="refDate">Reference date</param>
        /// <param name="expr">Expression to evaluate</param>
        /// <returns>Computed date</returns>
        public DateTime ComputeDate(DateTime refDate, string expr)
        {
            DateTime retVal;

            try
            {
                // Clear the error state first so that a reused instance does not report a failure
                // from a previous expression.
                IsError = false;
                ErrMsg = "";
                Parse(expr);
                // The cursor starts at -1 after Parse, so this first Fetch reads the first token
                // into Lookahead.
                Lookahead = Fetch();

                // A leading literal date, TODAY or CURRENT unit supplies the start value itself,
                // so the reference date is not used.
                if (!DateConst())
                {
                    // Otherwise rewind so the first real token is read again after a synthesized
                    // start date: the reference date becomes the left operand, and "3 month" is
                    // parsed as refDate + 3 month.
                    Reset();
                    Lookahead = new LexerToken(TokenType.Date, dateValue: refDate);
                    if (Tokens.Count > 0 && Tokens[0].Type != TokenType.EOF)
                        if (Tokens[0].Type != TokenType.Operator ||
                            Tokens[0].OpType != OperatorType.Minus &&
                            Tokens[0].OpType != OperatorType.Plus)
                        {
                            // An expression that begins with a number or a unit rather than a sign
                            // gets an implied plus, so that AdditiveExpression's loop consumes it.
                            // A leading minus is kept, so "-2 week" gives AddDays(refDate, -14).
                            Tokens.Insert(0,
                                new LexerToken(TokenType.Operator, OperatorType.Plus));
                        }
                }

                AdditiveExpression();
                // Success needs no error flag, a value on the stack and every token consumed.
                // Trailing input such as an unmatched ")" leaves Lookahead short of EOF.
                if (IsError || TokenStack.Count == 0 || Lookahead.Type != TokenType.EOF)
                {
                    // Keep any message already set during parsing and supply a generic one only
                    // when none was set.
                    if (ErrMsg == "")
                        ErrMsg = "Error evaluating expression";
                    IsError = true;
                    return default(DateTime);
                }
                // The result is the top of the stack after the last fold.
                retVal = TokenStack.Pop().DateValue;
            }
            catch (Exception)
            {
                // Any exception during parsing or computation, such as popping an empty stack or a
                // failed fiscal-year lookup, is reported as an error and returns
                // default(DateTime).
                if (ErrMsg == "")
                    ErrMsg = "Error computing date";
                IsError = true;
                retVal = default(DateTime);
            }
            return retVal;
        }

        /// <summary>
        /// Folds one plus or minus. A date plus a unit-tagged number moves the date, and two
        /// numbers add. retVal is a value copy of t1, so it keeps t1's other fields. Minus is
        /// applied by negating t2's amount, so date - 2 MONTH becomes AddDate(date, -2, "MONTH").
        /// </summary>
        private LexerToken Compute(LexerToken t1, OperatorType op, LexerToken t2)
        {
            LexerToken retVal = t1;

            if (op == OperatorType.Minus)
                t2.NumValue = -t2.NumValue;

            if (t1.Type == TokenType.Date && t2.Type == TokenType.Number)
                retVal.DateValue = AddDate(t1.DateValue, t2.NumValue, t2.OpModifier);
            else if (t1.Type == TokenType.Number && t2.Type == TokenType.Number)
                retVal.NumValue = t1.NumValue + t2.NumValue;
            else
            {
                // Any other pairing, such as a number minus a date or two dates, is an error.
                if (ErrMsg == "")
                    ErrMsg = "Error computing expression";
                IsError = true;
            }

            return retVal;
        }

        /// <summary>
        /// Recognizes a start-date operand and pushes it. This can be a literal date token, TODAY
        /// or its alias, or CURRENT and its aliases followed by a unit, which gives the first day
        /// of that unit's period containing today. For any other token it returns false without
        /// consuming anything.
        /// </summary>
        private bool DateConst()
        {
            switch (Lookahead.Type)
            {
                case TokenType.Date:
                    TokenStack.Push(Lookahead);
                    Match(TokenType.Date);
                    return true;

                case TokenType.Identifier:
                    switch (Lookahead.StrValue.ToUpperInvariant())
                    {
                        case "TÄNA":
                        case "TODAY":
                            // The keyword token is replaced by a date token in Lookahead without
                            // calling Match; a later DateConst call, reached through
                            // UnaryExpression, consumes it.
                            Lookahead = new LexerToken(TokenType.Date, dateValue: DateTime.Today);
                            TokenStack.Push(Lookahead);
                            return true;

                        case "JOOKSEV":
                        case "KÄESOLEV":
                        case "CURRENT":
                            // Step past the keyword; the following token must name a unit. For
                            // example, CURRENT MONTH on day 15 of month 5 gives day 1 of month 5.
                            Match(TokenType.Identifier);
                            // IsDateType also rewrites Lookahead.StrValue to the canonical unit
                            // name that FirstDay switches on.
                            if (IsDateType(ref Lookahead))
                            {
                                Lookahead = new LexerToken(TokenType.Date,
                                    dateValue: FirstDay(DateTime.Today, Lookahead.StrValue));
                                TokenStack.Push(Lookahead);
                            }
                            else
                            {
                                // The method still returns true, so ComputeDate does not fall back
                                // to the reference date; IsError carries the failure instead.
                                if (ErrMsg == "")
                                    ErrMsg = "Invalid current date";
                                IsError = true;
                            }
                            return true;
                    }
                    // Other identifiers, such as a bare unit word, are not start dates;
                    // ComputeDate then handles them through the reference-date path.
                    break;
            }
            return false;
        }

        /// <summary>
        /// Plus and minus are left-associative. Each right operand is parsed, then the top two
        /// stack entries are popped and replaced by their combination, so x + 1 month - 2 day
        /// applies the month first.
        /// </summary>
        private void AdditiveExpression()
        {
            DateTypeExpression();
            while (Lookahead.OpType == OperatorType.Plus || Lookahead.OpType == OperatorType.Minus)
            {
                var op = Lookahead.OpType;
                Match(TokenType.Operator, Lookahead.OpType);
                DateTypeExpression();
                // Pop order matters: t2 is the right operand, pushed last, and the left operand
                // lies beneath it.
                var t2 = TokenStack.Pop();
                TokenStack.Push(Compute(TokenStack.Pop(), op, t2));
            }
        }

        /// <summary>
        /// Parses an operand and an optional trailing unit. A unit with no number before it counts
        /// as one, so "month" alone adds one month to the reference date.
        /// </summary>
        private void DateTypeExpression()
        {
            UnaryExpression();

            if (IsDateType(ref Lookahead))
            {
                // If the stack top is not a number, the top is left in place and a count of 1 is
                // used instead. This happens when a bare unit follows an operator and the top is
                // still the left-hand date.
                var t = TokenStack.Peek().Type == TokenType.Number
                    ? TokenStack.Pop()
                    : new LexerToken(TokenType.Number, numValue: 1);
                // OpModifier carries the canonical unit into Compute and AddDate. A number without
                // a unit keeps a null modifier, and AddDate counts it as days.
                t.OpModifier = Lookahead.StrValue;
                TokenStack.Push(t);
                Match(TokenType.Identifier, OperatorType.Nop);
            }
        }

        /// <summary>
        /// An operand is a number, a parenthesized sum or a start-date constant. An operator other
        /// than "(" pushes nothing and is left for the caller.
        /// </summary>
        private void UnaryExpression()
        {
            switch (Lookahead.Type)
            {
                case TokenType.Number:
                    TokenStack.Push(Lookahead);
                    Match(TokenType.Number, OperatorType.Nop);
                    break;
                case TokenType.Operator:
                    if (Lookahead.OpType == OperatorType.LParen)
                    {
                        Match(TokenType.Operator, OperatorType.LParen);
                        AdditiveExpression();
                        Match(TokenType.Operator, OperatorType.RParen);
                    }
                    break;
                default:
                    DateConst();
                    break;
            }
        }

        #region Private methods

        /// <summary>
        /// Moves d1 by num units of the given type. Year, quarter and month counts are truncated to
        /// whole numbers by the int cast, while decade, week and day counts may be fractional. A
        /// DECADE here is ten days, so 2 DECADE adds 20 days.
        /// </summary>
        private DateTime AddDate(DateTime d1, decimal num, string type)
        {
            switch (type)
            {
                case "FISCAL":
                    // Fiscal years come from the accounting-year table. For num = 2 the query
                    // takes the first two year starts on or after d1 in ascending order. For num =
                    // -1 it takes the latest start before the day preceding d1, in descending
                    // order.
                    var ac = SAFServer.InitObject(
                        "SELECT TOP " + Math.Abs((int)num) +
                        " AccYearBegin FROM BRAccountingYear WHERE AccYearBegin " +
                        (num >= 0 ? ">=" : "<") + " '" +
                        d1.AddDays(num < 0 ? -1 : 0).ToString("yyyyMMdd") +
                        "'ORDER BY AccYearBegin " +
                        (num < 0 ? "DESC" : ""),
                        "", "", "", SAFRecordSetType.ISAM_RW);
                    // LastRec moves to the final row, which is the |num|-th match, and one day is
                    // added to that start.
                    ac.LastRec();
                    return ((DateTime)ac.get_Field("AccYearBegin")).AddDays(1);

                case "YEAR":
                    return d1.AddYears((int)num);

                case "QUARTER":
                    return d1.AddMonths((int)num * 3);

                case "MONTH":
                    // AddMonths and AddYears clamp to the target month's last day, so day 31 plus
                    // one month into a 30-day month lands on day 30.
                    return d1.AddMonths((int)num);

                case "DECADE":
                    return d1.AddDays((double)num * 10.0);

                case "WEEK":
                    return d1.AddDays((double)num * 7.0);
            }

            // Any other unit, including DAY and a null modifier, counts days.
            return d1.AddDays((double)num);
        }

        /// <summary>
        /// Returns the start of the unit's period containing refDate. DAY, FISCAL and unknown units
        /// fall to the default branch and return refDate unchanged.
        /// </summary>
        private static DateTime FirstDay(DateTime refDate, string type)
        {
            switch (type)
            {
                default:
                    return refDate;

                case "YEAR":
                    return new DateTime(refDate.Year, 1, 1);

                // Month 5 gives (5 - 1) / 3 * 3 + 1 = 4, the quarter's first month.
                case "QUARTER":
                    return new DateTime(refDate.Year, (refDate.Month - 1) / 3 * 3 + 1, 1);

                case "MONTH":
                    return new DateTime(refDate.Year, refDate.Month, 1);

                case "DECADE":
                    // A month's decades begin on the 1st, 11th and 21st; the third runs to its end.
                    return new DateTime(refDate.Year, refDate.Month,
                        Math.Min((refDate.Day - 1) / 10, 2) * 10 + 1);

                case "WEEK":
                    // Weeks start on Monday: Sunday goes back 6 days, any other day goes back
                    // DayOfWeek - 1, e.g. Wednesday (3) goes back 2.
                    return refDate.AddDays(
                        (refDate.DayOfWeek != DayOfWeek.Sunday ? -(int)refDate.DayOfWeek + 1 : -6));
            }
        }

        /// <summary>
        /// Each Is* check accepts only identifiers and matches aliases case-insensitively. Through
        /// ref, it rewrites the token's StrValue to the canonical unit name that AddDate and
        /// FirstDay switch on.
        /// </summary>
        private static bool IsDay(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "P":
                case "D":
                case "DAY":
                case "DAYS":
                case "PÄEV":
                case "PÄEVA":
                    token.StrValue = "DAY";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsWeek(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "N":
                case "W":
                case "WEEK":
                case "WEEKS":
                case "NÄDAL":
                case "NÄDALAT":
                    token.StrValue = "WEEK";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsDecade(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "T":
                case "DECADE":
                case "DECADES":
                case "DEKAAD":
                case "DEKAADI":
                    token.StrValue = "DECADE";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsMonth(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "K":
                case "M":
                case "MONTH":
                case "MONTHS":
                case "KUU":
                case "KUUD":
                    token.StrValue = "MONTH";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsQuarter(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "Q":
                case "KV":
                case "QUARTER":
                case "QUARTERS":
                case "KVARTAL":
                case "KVARTALIT":
                    token.StrValue = "QUARTER";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsYear(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "Y":
                case "A":
                case "YEAR":
                case "YEARS":
                case "AASTA":
                case "AASTAT":
                    token.StrValue = "YEAR";
                    return true;

                default:
                    return false;
            }
        }

        private static bool IsFiscalYear(ref LexerToken token)
        {
            if (token.Type != TokenType.Identifier)
                return false;
            switch (token.StrValue.ToUpperInvariant())
            {
                case "F":
                case "FISCAL":
                case "FISCALS":
                case "FINANTSAASTA":
                case "FINANTSAASTAT":
                    token.StrValue = "FISCAL";
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Tries each unit family in turn and stops at the first match, so only that check rewrites
        /// the token. The alias sets do not overlap, so the order does not change which unit is
        /// chosen.
        /// </summary>
        private bool IsDateType(ref LexerToken token)
        {
            if (IsDay(ref token)) return true;
            if (IsWeek(ref token)) return true;
            if (IsDecade(ref token)) return true;
            if (IsMonth(ref token)) return true;
            if (IsQuarter(ref token)) return true;
            if (IsYear(ref token)) return true;
            if (IsFiscalYear(ref token)) return true;
            return false;
        }

        #endregion
    }
}
