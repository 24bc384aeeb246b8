/*
 * Tests Expression.Evaluate with a callback that knows only PRICE, DOUBLE and JOIN. The Evaluate
 * helper fails on any error and returns the decimal result. AssertError expects a result of 0,
 * IsError and a non-empty ErrMsg. The cases cover precedence, unary minus, percentages,
 * comparisons and logic giving 1 or 0, quoted strings, decimal commas, spaced thousands, error
 * messages, and how names and arguments reach the callback.
 */
using System;
using System.Threading.Tasks;
using Mellaria.SAF.SAFParser;
using Xunit;

namespace Mellaria.SAF.SAFParser.Tests
{
    public class ExpressionTests
    {
        /// <summary>
        /// PRICE is 2.5, postfix DOUBLE doubles its argument, JOIN joins its arguments with "|".
        /// </summary>
        private class Callback : ISAFParserCallback
        {
            /// <summary>
            /// The tests write price and join in lower case while these cases are upper case, so
            /// they expect Evaluate to pass names to the callback in upper case.
            /// </summary>
            public object ComputeFunction(string name, params string[] paramValues)
            {
                switch (name)
                {
                    case "PRICE":
                        return 2.5m;
                    case "DOUBLE":
                        // DOUBLE reads only its first argument.
                        return decimal.Parse(paramValues[0]) * 2;
                    case "JOIN":
                        return string.Join("|", paramValues);
                    default:
                        // Any other name throws, and Evaluate is expected to report this as an
                        // error.
                        throw new ArgumentException("No value given for " + name);
                }
            }
        }

        private static decimal Evaluate(string text)
        {
            var expression = new Expression(new Callback());
            var result = expression.Evaluate(text);
            Assert.False(expression.IsError, text + ": " + expression.ErrMsg);
            return result;
        }

        private static void AssertError(string text)
        {
            var expression = new Expression(new Callback());
            Assert.Equal(0, expression.Evaluate(text));
            Assert.True(expression.IsError, text);
            Assert.NotEqual("", expression.ErrMsg);
        }

        [Fact]
        public void EvaluatesFormula()
        {
            // Multiplication is applied first: 3 * 4 = 12, then 2 + 12 = 14.
            Assert.Equal(14, Evaluate("2 + 3 * 4"));
            AssertError("2 +");
        }

        [Fact]
        public void ResolvesNamesAndFunctions()
        {
            // PRICE returns 2.5, and 2.5 * 4 = 10.
            Assert.Equal(10, Evaluate("price * 4"));
        }

        [Fact]
        public void AppliesPrecedenceParenthesesAndUnaryMinus()
        {
            Assert.Equal(20, Evaluate("(2 + 3) * 4"));
            Assert.Equal(-6, Evaluate("-2 * 3"));
            // The second minus negates 3, so 2 - (-3) = 5.
            Assert.Equal(5, Evaluate("2 - -3"));
            // Division is decimal, not integer, so 7 / 2 gives 3.5.
            Assert.Equal(3.5m, Evaluate("7 / 2"));
        }

        [Fact]
        public void AppliesPercentages()
        {
            // A percent on its own divides by 100, but after + or - it is taken of the left
            // operand: 200 + 10% of 200 = 220.
            Assert.Equal(0.15m, Evaluate("15%"));
            Assert.Equal(220, Evaluate("200 + 10%"));
            Assert.Equal(180, Evaluate("200 - 10%"));
        }

        [Fact]
        public void ComparesAndCombinesToOneOrZero()
        {
            Assert.Equal(1, Evaluate("2 > 1"));
            Assert.Equal(0, Evaluate("2 <= 1"));
            Assert.Equal(1, Evaluate("1 <> 2"));
            Assert.Equal(1, Evaluate("1 = 1"));
            Assert.Equal(0, Evaluate("1 and 0"));
            Assert.Equal(1, Evaluate("1 OR 0"));
            // Single and double quotes both delimit strings, and == compares like =.
            Assert.Equal(1, Evaluate("'abc' == \"abc\""));
            Assert.Equal(1, Evaluate("'a' < 'b'"));
        }

        [Fact]
        public void ReadsDecimalCommaAndSpacedThousands()
        {
            // A comma is read as the decimal separator, and space-separated digit groups form one
            // number.
            Assert.Equal(1.5m, Evaluate("1,5"));
            Assert.Equal(1000, Evaluate("1 000"));
        }

        [Fact]
        public void ReportsErrors()
        {
            AssertError("");
            AssertError("'abc");
            AssertError("1 . 2");
            var expression = new Expression(new Callback());
            expression.Evaluate("1 ! 2");
            // An unknown operator gives exactly this message.
            Assert.Equal("Error parsing expression", expression.ErrMsg);
        }

        /// <summary>
        /// xUnit applies Timeout only to async tests, so the checks run inside Task.Run.
        /// </summary>
        [Fact(Timeout = 10000)]
        public async Task ReportsWrongArgumentSeparatorWithoutHanging()
        {
            await Task.Run(() =>
            {
                // Arguments that are not cleanly separated must end in an error and not loop.
                AssertError("f(not 1)");
                AssertError("f(1 'abc");
            });
        }

        [Fact]
        public void PassesNamesAndArgumentsToCallback()
        {
            // A name written after a value takes that value as its argument: DOUBLE of 2.5 is 5.
            Assert.Equal(5, Evaluate("price double"));
            // Arguments are separated by semicolons, so 1,5 stays one decimal and reaches JOIN as
            // 1.5. The joined string then equals the literal, giving 1.
            Assert.Equal(1, Evaluate("join(1,5; price; 'x') = '1.5|2.5|x'"));
        }
    }
}
