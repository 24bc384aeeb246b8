namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// A raw token from the tokenizer, later turned into a LexerToken.
    /// </summary>
    internal struct Token
    {
        public readonly TokenType Type;
        public readonly string Value;

        public Token(TokenType type, string value) : this()
        {
            Type = type;
            Value = value;
        }
    }

    /// <summary>
    /// The type of a token in the expression being parsed.
    /// </summary>
    internal enum TokenType { Error, EOF, String, Number, Date, Identifier, Operator };

    /// <summary>
    /// A type of operator.
    /// </summary>
    internal enum OperatorType
    {
        /// <summary>
        /// No operator: the kind of every token that is not an operator, and of an operator that
        /// the lexer does not know.
        /// </summary>
        Nop,
        Plus,
        Minus,
        Star,
        Div,
        Assign,
        LParen,
        RParen,
        Comma,
        SemiColon,
        Percentage,
        Equal,
        NotEqual,
        Greater,
        Less,
        GreaterEqual,
        LessEqual,
        And,
        Or,
        Not
        
    }
}
