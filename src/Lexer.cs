/*
 * Converts tokenizer output into the LexerToken values the parsers consume. Number text is parsed
 * to decimals, operator text and the words AND, OR and NOT are mapped to OperatorType, and dotted
 * names are merged. Lexer.Parse runs the Tokenizer over the expression and joins each run of
 * identifier, ".", identifier into a single identifier token. Every other token goes through
 * LexerToken's constructor, which classifies it.
 */
using System;
using System.Collections.Generic;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// A token value shared by the lexer and both parsers. Which field is meaningful depends on
    /// Type, and assignment copies the whole struct.
    /// </summary>
    internal struct LexerToken
    {
        public TokenType Type;
        public OperatorType OpType;
        /// <summary>
        /// The unit name set by DateExpr; neither constructor assigns it, so it is null until then.
        /// </summary>
        public string OpModifier;
        public decimal NumValue;
        public string StrValue;
        public DateTime DateValue;

        /// <summary>
        /// The dictionary is case-insensitive, so "and", "And" and "AND" all map to And.
        /// </summary>
        private static readonly Dictionary<string, OperatorType> OpMap =
            new Dictionary<string, OperatorType>(StringComparer.OrdinalIgnoreCase)
            {
                {"AND", OperatorType.And},
                {"OR", OperatorType.Or},
                {"NOT", OperatorType.Not},
                {"+", OperatorType.Plus},
                {"-", OperatorType.Minus},
                {"*", OperatorType.Star},
                {"/", OperatorType.Div},
                {"=", OperatorType.Assign},
                {"==", OperatorType.Equal},
                {"<>", OperatorType.NotEqual},
                {"!=", OperatorType.NotEqual},
                {"<", OperatorType.Less},
                {">", OperatorType.Greater},
                {"<=", OperatorType.LessEqual},
                {">=", OperatorType.GreaterEqual},
                {"(", OperatorType.LParen},
                {")", OperatorType.RParen},
                {",", OperatorType.Comma},
                {";", OperatorType.SemiColon},
                {"%", OperatorType.Percentage}
            };

        /// <summary>
        /// Keeps the raw text in StrValue, then derives NumValue or OpType from it according to the
        /// token type.
        /// </summary>
        public LexerToken(Token token) : this()
        {
            Type = token.Type;
            StrValue = token.Value;
            ProcessToken();
        }

        public LexerToken(
            TokenType type,
            OperatorType opType = OperatorType.Nop,
            string strValue = "",
            decimal numValue = 0,
            DateTime dateValue = default(DateTime)
            ) : this()
        {
            Type = type;
            OpType = opType;
            StrValue = strValue;
            NumValue = numValue;
            DateValue = dateValue;
        }

        public override string ToString()
        {
            switch (Type)
            {
                case TokenType.Operator:
                    return "Operator '" + OpType + "'";
                case TokenType.Number:
                    return NumValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case TokenType.Date:
                    return DateValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case TokenType.Identifier:
                    return StrValue;
                case TokenType.String:
                    return "\"" + StrValue + "\"";
                default:
                    return Type.ToString();
            }
        }

        private void ProcessToken()
        {
            switch (Type)
            {
                case TokenType.Number:
                    decimal num;
                    // Numbers are read with the et-EE culture first, where "1,5" means 1.5, then
                    // with en-US. Text that neither culture accepts leaves NumValue at 0, because
                    // TryParse outputs 0 on failure.
                    if (!Decimal.TryParse(StrValue,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.GetCultureInfo("et-EE"), out num))
                        Decimal.TryParse(StrValue,
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.GetCultureInfo("en-US"), out num);
                    NumValue = num;
                    break;
                case TokenType.Operator:
                    // An operator string that is not in the table, such as "!" or ".", keeps Nop,
                    // which the parser then reports as an error.
                    OpMap.TryGetValue(StrValue, out OpType);
                    break;
                case TokenType.Identifier:
                    // A word found in OpMap, such as "or", becomes an Operator token with
                    // upper-case text.
                    if (OpMap.ContainsKey(StrValue))
                    {
                        StrValue = StrValue.ToUpper();
                        OpType = OpMap[StrValue];
                        Type = TokenType.Operator;
                    }
                    break;
            }
        }
    }

    internal class Lexer
    {
        private string _expr = "";
        private readonly Tokenizer _tokenizer;
        private readonly List<LexerToken> _tokens;

        public Lexer()
        {
            _tokenizer = new Tokenizer();
            _tokens = new List<LexerToken>();
        }

        public Lexer(string expr) : this()
        {
            _expr = expr;
        }

        public List<LexerToken> Tokens { get { return _tokens; } }

        public List<LexerToken> Parse(string expr)
        {
            _expr = expr;
            return Parse();
        }

        /// <summary>
        /// Builds identifier tokens such as "a.b.c" from a, ".", b, ".", c. Each identifier
        /// followed by "." and another identifier is appended with a dot to ident. The next
        /// identifier without such a follower completes ident, which is then emitted. An EOF type
        /// on ident means no name is being collected.
        /// </summary>
        public List<LexerToken> Parse()
        {
            _tokens.Clear();
            var ident = new LexerToken(TokenType.EOF);
            var tokens = _tokenizer.Parse(_expr);

            for (var i = 0; i < tokens.Count; i++)
            {
                // The check i < Count - 2 guarantees that i + 1 and i + 2 exist.
                if (tokens[i].Type == TokenType.Identifier && i < tokens.Count - 2 &&
                    tokens[i + 1].Type == TokenType.Operator && tokens[i + 1].Value == "." &&
                    tokens[i + 2].Type == TokenType.Identifier)
                {
                    if (ident.Type == TokenType.EOF)
                    {
                        ident.Type = TokenType.Identifier;
                        ident.StrValue = "";
                    }
                    ident.StrValue += tokens[i].Value + ".";
                    // Skip the "." token; the loop's own increment then lands on the next
                    // identifier.
                    i++;
                    if (i < tokens.Count)
                        continue;
                }

                if (ident.Type == TokenType.EOF)
                    _tokens.Add(new LexerToken(tokens[i]));
                else
                {
                    ident.StrValue += tokens[i].Value;
                    // The merged token is added as built, without ProcessToken, so its parts are
                    // never mapped to operators.
                    _tokens.Add(ident);
                    ident.Type = TokenType.EOF;
                }
            }

            return _tokens;
        }
    }
}
