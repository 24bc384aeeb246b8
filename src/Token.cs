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
}
