/*
 * Holds the token list, cursor, lookahead and operand stack that DateExpr and Expression share.
 * Parse must run first, and Fetch and Match then advance the cursor. Errors are flagged in IsError
 * and ErrMsg instead of being thrown, so parsing continues and callers check the flags at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mellaria.SAF.SAFTypeLibNET;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// Recursive descent parser for calculating formulas
    /// </summary>
    public class Parser
    {
        #region Private members

        /// <summary>
        /// Index of Lookahead in Tokens. It is -1 before the first Fetch and keeps growing past the
        /// end once EOF is returned.
        /// </summary>
        private int _tokenPtr;

        #endregion

        #region Internal members

        public bool IsError;
        internal List<LexerToken> Tokens;
        internal LexerToken Lookahead;
        internal Stack<LexerToken> TokenStack;

        internal void Parse(string expr)
        {
            var lexer = new Lexer(expr);
            _tokenPtr = -1;
            Tokens = lexer.Parse();
            TokenStack = new Stack<LexerToken>();
        }

        internal void Reset()
        {
            _tokenPtr = -1;
        }

        internal LexerToken Fetch()
        {
            _tokenPtr++;
            if (_tokenPtr >= Tokens.Count)
                return new LexerToken(TokenType.EOF);
            return Tokens[_tokenPtr];
        }

        /// <summary>
        /// Matches only when both the type and the operator kind agree, and non-operators carry
        /// Nop. On a mismatch the cursor does not move.
        /// </summary>
        internal void Match(TokenType type, OperatorType opType = OperatorType.Nop)
        {
            if (type == Lookahead.Type && opType == Lookahead.OpType)
                Lookahead = Fetch();
            else
            {
                IsError = true;
                ErrMsg = "Error parsing expression";
            }
        }

        internal LexerToken GetToken(int offset)
        {
            if (_tokenPtr + offset < 0 || _tokenPtr + offset >= Tokens.Count)
                return new LexerToken(TokenType.EOF);
            return Tokens[_tokenPtr + offset];
        }

        #endregion

        #region Public fields

        public string ErrMsg = "";

        #endregion
    }
}
