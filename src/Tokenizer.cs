/*
 * Splits an expression string into a flat list of Token values (identifiers, numbers, quoted
 * strings and operators) using a character-level state machine. Parse resets the read pointer and
 * calls FetchToken repeatedly. FetchToken starts each token in Start and calls one handler per
 * state until a final state is reached. Each handler pops one character and then either appends it
 * to _tokenText with PushState or pushes it back with PushChar, so the next token reads it again.
 * A '\0' appended to the input marks the end, and tokenizing stops after the first Error or at
 * that end.
 */
using System;
using System.Collections.Generic;

namespace Mellaria.SAF.SAFParser
{
    /// <summary>
    /// A tokenizer simple finite state machine
    /// </summary>
    internal class Tokenizer
    {
        #region Tokenizer state
        /// <summary>
        /// Start, the literal states and the partial states are working states. String, Identifier,
        /// Operator, Number, Error and EOF are the final states that FetchToken returns and Parse
        /// maps to token types.
        /// </summary>
        enum State
        {
            Start,
            StringLiteral,
            CharLiteral,
            String,
            Identifier,
            IdentifierNondigit,
            Operator,
            OperatorOrPunc,
            NumberStart,
            NumberFloat,
            Number,
            Whitespace,
            Error,
            EOF
        }
        #endregion


        /// <summary>
        /// This sentinel is appended to every expression. A '\0' inside the input is also read as
        /// the end, so nothing after it is tokenized.
        /// </summary>
        const char EOF = '\0';
        State _state;

        List<char> _expr;
        /// <summary>
        /// Index of the next character PopChar will read; right after a pop, _expr[_exprPtr - 1] is
        /// the character just read.
        /// </summary>
        int _exprPtr;
        /// <summary>
        /// Parse clears this list and returns this same instance, so a list returned earlier
        /// changes on the next Parse.
        /// </summary>
        readonly List<Token> _tokens;
        /// <summary>
        /// Text of the token being built; quote characters and skipped whitespace are never added
        /// to it.
        /// </summary>
        string _tokenText = "";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Tokenizer()
        {
            _tokens = new List<Token>();
        }

        /// <summary>
        /// Parsing constructor.
        /// </summary>
        /// <param name="expr">Expression to parse.</param>
        public Tokenizer(string expr) : this()
        {
            _expr = new List<char>(expr);
            _expr.Add(EOF);
        }

        /// <summary>
        /// List of parsed tokens.
        /// </summary>
        public List<Token> Tokens
        {
            get{ return _tokens;}
        }

        /// <summary>
        /// Parse an expression.
        /// </summary>
        /// <param name="expr">Expression to parse.</param>
        /// <returns>List of parsed tokens.</returns>
        public List<Token> Parse(string expr)
        {
            // Replaces any preset expression, so later calls to Parse() work on this one.
            _expr = new List<char>(expr);
            _expr.Add(EOF);
            return Parse();
        }

        /// <summary>
        /// Parse the preset expression.
        /// </summary>
        /// <returns>List of parsed tokens.</returns>
        public List<Token> Parse()
        {
            _tokens.Clear();
            _exprPtr = 0;

            // Only the default constructor leaves _expr null, and in that case the result is an
            // empty list.
            if (_expr == null)
                return _tokens;

            // An Error token is added before the loop ends, so when present it is the last token
            // and the text after it is not read.
            do
            {
                switch (FetchToken())
                {
                    case State.Error:
                        _tokens.Add(new Token(TokenType.Error, _tokenText));
                        break;
                    case State.Identifier:
                        _tokens.Add(new Token(TokenType.Identifier, _tokenText));
                        break;
                    case State.Number:
                        _tokens.Add(new Token(TokenType.Number, _tokenText));
                        break;
                    case State.Operator:
                        _tokens.Add(new Token(TokenType.Operator, _tokenText));
                        break;
                    case State.String:
                        _tokens.Add(new Token(TokenType.String, _tokenText));
                        break;
                    case State.EOF:
                        break;
                    default:
                        break;
                }
            } while (_state != State.Error &&
                _state != State.EOF);

            return _tokens;
        }

        /// <summary>
        /// Runs the state machine from Start until a final state returns a token kind, with its
        /// text in _tokenText. The loop also stops if a handler returns EOF.
        /// </summary>
        State FetchToken()
        {
            char c = EOF;
            ClearToken();

            _state = State.Start;
            do
            {
                switch (_state)
                {
                    case State.Start:
                        c = StartState();
                        break;
                    case State.StringLiteral:
                    case State.CharLiteral:
                        c = StringState();
                        break;

                    case State.IdentifierNondigit:
                        c = IdentifierState();
                        break;

                    case State.NumberStart:
                    case State.NumberFloat:
                        c = NumberState();
                        break;

                    case State.OperatorOrPunc:
                        c = OperatorState();
                        break;


                    // Characters that StartState does not recognize land here and are dropped;
                    // resetting to Start reads the next one without adding any text.
                    case State.Whitespace:
                        _state = State.Start;
                        break;

                    case State.String:
                    case State.Identifier:
                    case State.Operator:
                    case State.Number:
                    case State.Error:
                    case State.EOF:
                        return _state;

                    default:
                        break;
                }

            } while (c != EOF);

            // Reached when a handler returned the EOF character. StartState has set EOF and
            // StringState has set Error. The other handlers have already set a final state and
            // pushed EOF back, so the next FetchToken reports EOF.
            return _state;
        }

        /// <summary>
        /// Classifies the first character of a token. Quotes open a literal and the listed symbols
        /// open an operator. Letters or '_' open an identifier, numeric characters open a number,
        /// and anything else, including spaces, is skipped as whitespace.
        /// </summary>
        char StartState()
        {
            char c = PopChar();

            switch (c)
            {
                case EOF:
                    _state = State.EOF;
                    break;

                case '"':
                    _state = State.StringLiteral;
                    break;

                case '\'':
                    _state = State.CharLiteral;
                    break;

                case '<':
                case '>':
                case '=':
                case '!':
                case '+':
                case '-':
                case '*':
                case '/':
                case '(':
                case ')':
                case '%':
                case '.':
                case ',':
                case ';':
                    PushState(c, State.OperatorOrPunc);
                    break;

                default:
                    if (Char.IsLetter(c) || (c == '_'))
                        PushState(c, State.IdentifierNondigit);

                    else if (Char.IsNumber(c))
                        PushState(c, State.NumberStart);

                    else
                        _state = State.Whitespace;
                    break;

            }//switch

            return c;

        }

        /// <summary>
        /// Appends letters, digits and '_'. The first other character ends the token and is pushed
        /// back, so "ab1+" yields Identifier "ab1" and then reads '+' again.
        /// </summary>
        char IdentifierState()
        {
            char c = PopChar();

            if (Char.IsLetterOrDigit(c) || c == '_')
                PushState(c, _state);

            else
            {
                _state = State.Identifier;
                PushChar();
            }

            return c;
        }


        /// <summary>
        /// Builds a number from digits with at most one '.' or ',' separator. A whitespace
        /// character directly followed by a digit is consumed without being added, so "1 000"
        /// yields Number "1000" and "1,5" yields Number "1,5".
        /// </summary>
        char NumberState()
        {
            char c = PopChar();

            if (Char.IsDigit(c))
                PushState(c, _state);

            else if ((c == '.') || (c == ','))
            {
                // A second separator makes the token an Error that carries the text so far, so
                // "1.2.3" gives Error "1.2", which also ends Parse.
                if (_state == State.NumberFloat)
                {
                    _state = State.Error;
                    PushChar();
                }
                else
                    PushState(c, State.NumberFloat);
            }
            else if (Char.IsWhiteSpace(c) && (Char.IsDigit(LastChar(-2))))
            {
                //do nothing.
            }
            else
            {
                // LastChar(0) is the character before c, so a number ending in its separator, as
                // in "5." followed by ')', becomes an Error.
                _state = (LastChar(0) == '.' ||  LastChar(0) == ',') ? State.Error : State.Number;
                PushChar();
            }
            return c;
        }

        /// <summary>
        /// Collects everything up to the matching quote and keeps the other quote kind as text, so
        /// 'say "hi"' gives String say "hi". There is no escape, and reaching the end before the
        /// closing quote yields Error.
        /// </summary>
        char StringState()
        {
            char c = PopChar();

            switch (c)
            {
                case '"':
                    if (_state == State.StringLiteral)
                        _state = State.String;

                    else
                        PushState(c, _state);
                    break;

                case '\'':
                    if (_state == State.CharLiteral)
                        _state = State.String;

                    else
                        PushState(c, _state);
                    break;

                default:
                    if (c == EOF)
                        _state = State.Error;
                    else
                        PushState(c, _state);
                    break;
            }//switch 

            return c;

        }

        /// <summary>
        /// Runs once the first operator character is in _tokenText, so LastChar(0) is that
        /// character. An '=' after '&lt;', '&gt;', '=' or '!', or a '&gt;' after '&lt;', is
        /// appended to form "&lt;=", "&gt;=", "==", "!=" or "&lt;&gt;". Otherwise c is pushed back
        /// and the token is the single character, so "+=" gives "+" then "=".
        /// </summary>
        char OperatorState()
        {
            char c = PopChar();

            switch (c)
            {
                case '=':
                    switch (LastChar(0))
                    {
                        case '<':
                        case '>':
                        case '=':
                        case '!':
                            PushState(c,State.Operator);
                            break;

                        default:
                            _state = State.Operator;
                            PushChar();
                            break;
                    }//switch
                    break;

                case '>':
                    if (LastChar(0) == '<')
                        PushState(c, State.Operator);

                    else
                    {
                        _state = State.Operator;
                        PushChar();
                    }//else
                    break;
                default:
                    // A '.' or ',' followed by a digit turns into a number, so ".5" yields Number
                    // ".5". The separator is already in _tokenText, so the number keeps it.
                    if ((LastChar(0) == '.' || LastChar(0) == ',') && (Char.IsNumber(c)))
                    {
                        PushState(c, State.NumberStart);
                    }
                    else
                    {
                        _state = State.Operator;
                        PushChar();
                    }
                    break;
            }//switch

            return c;
        }

        void ClearToken()
        {
            _tokenText = "";
        }

        /// <summary>
        /// Appends c to the token and moves to state s; handlers pass the current state to stay in
        /// it.
        /// </summary>
        void PushState(char c, State s)
        {
            _tokenText += c.ToString();
            _state = s;
        }

        /// <summary>
        /// There is no bounds check here; reading stops at the appended EOF, which every handler
        /// either pushes back or ends on.
        /// </summary>
        char PopChar()
        {
            char c = _expr[_exprPtr];
            ++_exprPtr;
            return c;
        }

        /// <summary>
        /// Steps back one character so the character that ended a token is read again as the start
        /// of the next token; at position 0 it does nothing.
        /// </summary>
        void PushChar()
        {
            if (_exprPtr > 0)
                --_exprPtr;
            return;
        }

        /// <summary>
        /// Returns the character offset+2 places behind the pointer, or EOF before the start. Right
        /// after a PopChar, offset 0 gives the character before the one just read. Offset -2 gives
        /// the next unread character, which NumberState uses as lookahead.
        /// </summary>
        char LastChar(int offset = 0)
        {
            if ((_exprPtr - (offset+2)) < 0)
                return EOF;
            else
                return _expr[_exprPtr - (offset+2)];
        }
        
    }//tokenizer

}//namespace
