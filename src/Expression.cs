/*
 * Evaluates numeric and string formulas to a decimal, resolving identifiers and function calls
 * through an ISAFParserCallback. Evaluate tokenizes through the base Parser and descends through
 * precedence levels, lowest first: AND/OR, comparisons, plus and minus, multiplication and
 * division with postfix % and postfix function names, unary signs, then primary operands. Each
 * level pushes operands onto the shared TokenStack and folds pairs with Compute, where comparisons
 * and logic yield 1 or 0. Errors set IsError and ErrMsg and make Evaluate return 0.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// Recursive descent parser for calculating formulas
    /// </summary>
    public class Expression : Parser
    {
        /// <summary>
        /// Resolves every identifier and function call; it is set only by the constructor that
        /// takes a callback.
        /// </summary>
        private readonly ISAFParserCallback _parserCallback;

        /// <summary>
        /// Creates a new instance of the parser
        /// </summary>
        public Expression() {}

        /// <summary>
        /// Creates a new instance of the parser
        /// </summary>
        /// <param name="parserCallback">Callback interface</param>
        public Expression(ISAFParserCallback parserCallback) : this()
        {
            _parserCallback = parserCallback;
        }

        /// <summary>
        /// Evaluates mathematical expression
        /// </summary>
        /// <param name="expr">Expression to evaluate</param>
        /// <returns>Calculated value</returns>
        public decimal Evaluate(string expr)
        {
            try
            {
                Decimal retVal;

                // Clear the error state first so that a reused instance does not report a failure
                // from a previous expression.
                IsError = false;
                ErrMsg = "";
                Parse(expr);

                Lookahead = Fetch();
                // Parsing starts at the lowest-precedence level so that the whole input forms one
                // expression.
                LogicalExpression();
                // Success needs no error flag, a value on the stack and every token consumed. For
                // example, "1 2" stops before the second number and leaves Lookahead short of EOF.
                if (IsError || TokenStack.Count == 0 || Lookahead.Type != TokenType.EOF)
                {
                    if (ErrMsg == "")
                        ErrMsg = "Error parsing expression";
                    IsError = true;
                    return 0;
                }

                // A string result counts as its numeric value if it parses in the current culture,
                // otherwise as 0. A date or any other token type also gives 0.
                switch (TokenStack.Peek().Type)
                {
                    case TokenType.Number:
                        retVal = TokenStack.Pop().NumValue;
                        break;
                    case TokenType.String:
                        decimal num;
                        if (decimal.TryParse(TokenStack.Pop().StrValue, out num))
                            retVal = num;
                        else
                            retVal = 0;
                        break;
                    default:
                        retVal = 0;
                        break;
                }
                return retVal;
            }
            catch (Exception ex)
            {
                // Exceptions, such as those from the callback or from popping an empty stack, are
                // reported with their own message, which replaces any earlier one.
                IsError = true;
                ErrMsg = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Combines two operands. retVal starts as a value copy of t1, so an unmatched type pair,
        /// such as a number with a string, returns t1 unchanged. Division by zero yields 0 rather
        /// than an exception. Comparisons and AND/OR yield 1 or 0, and any nonzero number counts as
        /// true.
        /// </summary>
        private LexerToken Compute(LexerToken t1, OperatorType op, LexerToken t2)
        {
            var retVal = t1;

            if (t1.Type == TokenType.Number && t2.Type == TokenType.Number)
                switch (op)
                {
                    case OperatorType.Star:
                        retVal.NumValue = t1.NumValue * t2.NumValue;
                        break;
                    case OperatorType.Div:
                        retVal.NumValue = t2.NumValue == 0 ? 0 : t1.NumValue / t2.NumValue;
                        break;
                    case OperatorType.Plus:
                        retVal.NumValue = t1.NumValue + t2.NumValue;
                        break;
                    case OperatorType.Minus:
                        retVal.NumValue = t1.NumValue - t2.NumValue;
                        break;
                    case OperatorType.Equal:
                    // A single "=" is lexed as Assign and compares exactly like "==".
                    case OperatorType.Assign:
                        retVal.NumValue = (t1.NumValue == t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.Greater:
                        retVal.NumValue = (t1.NumValue > t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.GreaterEqual:
                        retVal.NumValue = (t1.NumValue >= t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.Less:
                        retVal.NumValue = (t1.NumValue < t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.LessEqual:
                        retVal.NumValue = (t1.NumValue <= t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.NotEqual:
                        retVal.NumValue = (t1.NumValue != t2.NumValue) ? 1 : 0;
                        break;
                    case OperatorType.And:
                        retVal.NumValue = ((t1.NumValue != 0) && (t2.NumValue != 0)) ? 1 : 0;
                        break;
                    case OperatorType.Or:
                        retVal.NumValue = ((t1.NumValue != 0) || (t2.NumValue != 0)) ? 1 : 0;
                        break;
                }

            // Two strings compare with culture-invariant ordering, and the result becomes a Number
            // so that later arithmetic and AND/OR can use it. For example, "a" < "b" gives 1.
            if (t1.Type == TokenType.String && t2.Type == TokenType.String)
            {
                switch (op)
                {
                    case OperatorType.Equal:
                    case OperatorType.Assign:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) == 0) ? 1 : 0;
                        break;
                    case OperatorType.Greater:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) > 0) ? 1 : 0;
                        break;
                    case OperatorType.GreaterEqual:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) >= 0) ? 1 : 0;
                        break;
                    case OperatorType.Less:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) < 0) ? 1 : 0;
                        break;
                    case OperatorType.LessEqual:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) <= 0) ? 1 : 0;
                        break;
                    case OperatorType.NotEqual:
                        retVal.NumValue = (string.Compare(t1.StrValue, t2.StrValue,
                            StringComparison.InvariantCulture) != 0) ? 1 : 0;
                        break;
                }
                retVal.Type = TokenType.Number;
            }
            return retVal;
        }

        /// <summary>
        /// AND and OR share one precedence level and group left to right, so a OR b AND c is
        /// evaluated as (a OR b) AND c.
        /// </summary>
        private void LogicalExpression()
        {
            ComparisonExpression();
            while (Lookahead.OpType == OperatorType.And || Lookahead.OpType == OperatorType.Or)
            {
                var op = Lookahead.OpType;
                Match(TokenType.Operator, Lookahead.OpType);
                ComparisonExpression();
                var t2 = TokenStack.Pop();
                TokenStack.Push(Compute(TokenStack.Pop(), op, t2));
            }
        }

        /// <summary>
        /// Comparisons chain left to right, so 1 &lt; 2 &lt; 3 evaluates (1 &lt; 2) = 1 and then 1
        /// &lt; 3 = 1.
        /// </summary>
        private void ComparisonExpression()
        {
            AdditiveExpression();
            while (Lookahead.OpType == OperatorType.Assign ||
                Lookahead.OpType == OperatorType.Equal ||
                Lookahead.OpType == OperatorType.NotEqual ||
                Lookahead.OpType == OperatorType.Greater ||
                Lookahead.OpType == OperatorType.Less ||
                Lookahead.OpType == OperatorType.GreaterEqual ||
                Lookahead.OpType == OperatorType.LessEqual)
            {
                var op = Lookahead.OpType;
                Match(TokenType.Operator, Lookahead.OpType);
                AdditiveExpression();
                var t2 = TokenStack.Pop();
                TokenStack.Push(Compute(TokenStack.Pop(), op, t2));
            }
        }

        /// <summary>
        /// Plus and minus fold left to right. When the right operand ended with %, it is applied as
        /// a growth factor instead of being added.
        /// </summary>
        private void AdditiveExpression()
        {
            MultiplicativeExpression();
            while (Lookahead.OpType == OperatorType.Plus || Lookahead.OpType == OperatorType.Minus)
            {
                var op = Lookahead.OpType;
                Match(TokenType.Operator, Lookahead.OpType);
                MultiplicativeExpression();
                var t2 = TokenStack.Pop();

                // GetToken(-1) is the token just consumed, which is the last token of the right
                // operand. For 200 + 10%, the % step made t2 0.1, which becomes 1.1, and the
                // result is 200 * 1.1 = 220. Likewise, 200 - 10% gives 200 * 0.9 = 180.
                if (GetToken(-1).OpType == OperatorType.Percentage)
                {
                    t2.NumValue = ((op == OperatorType.Minus) ? -t2.NumValue : t2.NumValue) + 1;
                    op = OperatorType.Star;
                }

                TokenStack.Push(Compute(TokenStack.Pop(), op, t2));
            }
        }

        /// <summary>
        /// Handles * and / as well as the postfix forms that bind to the preceding operand: %
        /// divides it by 100, and a following identifier is called as a function of it.
        /// </summary>
        private void MultiplicativeExpression()
        {
            UnaryExpression();

            while (Lookahead.Type == TokenType.Identifier ||
                Lookahead.OpType == OperatorType.Star ||
                Lookahead.OpType == OperatorType.Percentage ||
                Lookahead.OpType == OperatorType.Div)
            {
                LexerToken t;

                // An identifier right after an operand calls that function with the operand's
                // number formatted in the current culture, and the result replaces the operand.
                // AND and OR never reach this branch because the lexer turns them into operators.
                if (Lookahead.Type == TokenType.Identifier)
                {
                    t = TokenStack.Pop();
                    t = ComputeFunction(t, Lookahead.StrValue.ToUpperInvariant(), t.NumValue.ToString(System.Globalization.CultureInfo.CurrentCulture));
                    TokenStack.Push(t);
                    Match(TokenType.Identifier);
                    continue;
                }

                if (Lookahead.OpType == OperatorType.Star || Lookahead.OpType == OperatorType.Div)
                {
                    var op = Lookahead.OpType;
                    Match(TokenType.Operator, Lookahead.OpType);
                    UnaryExpression();
                    t = TokenStack.Pop();
                    TokenStack.Push(Compute(TokenStack.Pop(), op, t));
                    continue;
                }

                // Postfix percent divides the operand in place, so 10% becomes 0.1;
                // AdditiveExpression later looks back for this token.
                if (Lookahead.OpType == OperatorType.Percentage)
                {
                    t = TokenStack.Pop();
                    t.NumValue = t.NumValue/100;
                    TokenStack.Push(t);
                    Match(TokenType.Operator, OperatorType.Percentage);
                }
            }
        }

        /// <summary>
        /// Prefix signs recurse, so --5 is 5. Plus leaves the operand unchanged and minus negates
        /// its number.
        /// </summary>
        private void UnaryExpression()
        {
            if (Lookahead.Type == TokenType.Operator && (Lookahead.OpType == OperatorType.Plus ||
                Lookahead.OpType == OperatorType.Minus))
            {
                var op = Lookahead.OpType;
                Match(TokenType.Operator, op);
                UnaryExpression();
                if (op == OperatorType.Minus)
                {
                    var t = TokenStack.Pop();
                    t.NumValue = -t.NumValue;
                    TokenStack.Push(t);
                }
            }
            else
                PrimaryExpression();
        }

        /// <summary>
        /// An operand is a parenthesized expression, a number, a string, a function call, or a bare
        /// identifier resolved through the callback with no arguments.
        /// </summary>
        private void PrimaryExpression()
        {
            LexerToken t = default(LexerToken);

            switch (Lookahead.Type)
            {
                case TokenType.Operator:
                    // An operator other than "(" pushes nothing and sets no error here, which lets
                    // FunctionExpression accept an empty argument list.
                    if (Lookahead.OpType == OperatorType.LParen)
                    {
                        Match(TokenType.Operator, OperatorType.LParen);
                        LogicalExpression();
                        Match(TokenType.Operator, OperatorType.RParen);
                    }
                    break;

                case TokenType.Number:
                    TokenStack.Push(Lookahead);
                    Match(TokenType.Number, OperatorType.Nop);
                    break;

                case TokenType.String:
                    TokenStack.Push(Lookahead);
                    Match(TokenType.String, OperatorType.Nop);
                    break;

                case TokenType.Identifier:
                    // GetToken(1) is the token after the identifier, and "(" there marks a call.
                    if (GetToken(1).OpType == OperatorType.LParen)
                    {
                        FunctionExpression();
                        break;
                    }

                    // A bare identifier is a call with no arguments. t is still default, so the
                    // callback's result alone defines the token's type and value.
                    t = ComputeFunction(t, Lookahead.StrValue.ToUpperInvariant());
                    Match(TokenType.Identifier, OperatorType.Nop);
                    TokenStack.Push(t);
                    break;

                default:
                    if (ErrMsg == "")
                        ErrMsg = "Error parsing expression";
                    IsError = true;
                    break;
            }
        }

        /// <summary>
        /// Parses name(arg, arg, ...) with commas or semicolons as separators. Each argument is
        /// evaluated fully, then all of them are passed to the callback as strings.
        /// </summary>
        private void FunctionExpression()
        {
            var name = Lookahead.StrValue.ToUpperInvariant();
            var pValues = new List<string>();

            Match(TokenType.Identifier);
            Match(TokenType.Operator, OperatorType.LParen);
            do
            {
                // Comparing stack sizes shows whether the argument produced a value. An empty
                // slot, as in f() or a trailing f(1,), adds no parameter.
                var stackCount = TokenStack.Count;
                LogicalExpression();
                if (TokenStack.Count > stackCount)
                {
                    var t = TokenStack.Pop();
                    // Numbers are passed in invariant culture, so 1.5 is passed as "1.5", unlike
                    // the postfix call form, which uses the current culture.
                    pValues.Add(t.Type == TokenType.Number ? t.NumValue.ToString(CultureInfo.InvariantCulture) : t.StrValue);
                }

                if (Lookahead.OpType == OperatorType.RParen)
                    break;
                
                // Separators are consumed with Fetch directly. Any other token ends the call with
                // an error, and nothing is pushed.
                if (Lookahead.OpType == OperatorType.Comma || Lookahead.OpType == OperatorType.SemiColon)
                    Lookahead = Fetch();
                else
                {
                    IsError = true;
                    ErrMsg = "Error parsing expression";
                    return;
                }
            } while (Lookahead.Type != TokenType.EOF);

            // Reached either at ")" or at end of input; at end of input this Match fails and
            // records the error.
            Match(TokenType.Operator, OperatorType.RParen);

            TokenStack.Push(ComputeFunction(default(LexerToken), name, pValues.ToArray()));
        }

        /// <summary>
        /// Turns the callback's object result into a token. Decimals become numbers and strings
        /// stay strings. Any other value is formatted in invariant culture and becomes a number if
        /// it parses, so an int 3 becomes 3; otherwise it becomes a string.
        /// </summary>
        private LexerToken ComputeFunction(LexerToken t, string name, params string[] paramValues)
        {
            var retVal = _parserCallback.ComputeFunction(name, paramValues);

            if (retVal is decimal)
            {
                t.Type = TokenType.Number;
                t.NumValue = (decimal)retVal;
            }
            else if (retVal is string)
            {
                t.Type = TokenType.String;
                t.StrValue = (string)retVal;
            }
            else
            {
                decimal num;
                if (decimal.TryParse(Convert.ToString(retVal, CultureInfo.InvariantCulture),
                    NumberStyles.Any, NumberFormatInfo.InvariantInfo, out num))
                {
                    t.Type = TokenType.Number;
                    t.NumValue = num;
                }
                else
                {
                    t.Type = TokenType.String;
                    t.StrValue = Convert.ToString(retVal, CultureInfo.InvariantCulture);
                }
            }
            return t;
        }
    }
}
