using System;

namespace Elnevel.Languages
{
    public ref struct Lexer
    {
        public delegate bool CharPredicateSpan(ReadOnlySpan<char> span);
        public delegate bool CharPredicateState<TState>(
            char value,
            ref TState state);

        public int Position { get; set; }
        public ReadOnlySpan<char> Span { get; }
        /// <summary>
        /// The text from Position onward, which is empty once Position reaches the end.
        /// </summary>
        public ReadOnlySpan<char> CurrentSpan => Span.Slice(Position);

        public Lexer(ReadOnlySpan<char> text)
        {
            Span = text;
            Position = 0;
        }

        public ReadOnlySpan<char> ReadWhile(Predicate<char> predicate)
        {
            var span = CurrentSpan;

            for(int i = 0; i < span.Length; i++)
            {
                if(!predicate(span[i]))
                {
                    span = span.Slice(0, i);
                    break;
                }
            }

            Position += span.Length;
            return span;
        }

        public ReadOnlySpan<char> ReadWhile(CharPredicateSpan predicate)
        {
            var span = CurrentSpan;

            for(int i = 0; i < span.Length; i++)
            {
                var subSpan = span.Slice(0, i);

                if(!predicate(subSpan))
                {
                    span = subSpan;
                    break;
                }
            }

            Position += span.Length;
            return span;
        }

        /// <summary>
        /// The state is a copy taken by value and updated by ref only within this call.
        /// </summary>
        public ReadOnlySpan<char> ReadWhile<TState>(CharPredicateState<TState> predicate, TState state)
        {
            var span = CurrentSpan;

            for (int i = 0; i < span.Length; i++)
            {
                if (!predicate(span[i], ref state))
                {
                    span = span.Slice(0, i);
                    break;
                }
            }

            Position += span.Length;
            return span;
        }

        public ReadOnlySpan<char> NextToken(out LanguageToken type)
        {
            while(true)
            {
                ReadWhile(char.IsWhiteSpace);

                var span = CurrentSpan;
                if (span.IsEmpty)
                {
                    type = LanguageToken.EndOfData;
                    return ReadOnlySpan<char>.Empty;
                }

                if(CurrentSpan.StartsWith("//".AsSpan()))
                {
                    // Consumes up to, but not including, the newline; the next whitespace skip
                    // removes it.
                    ReadWhile(c => c != '\n');
                    continue;
                }

                if(CurrentSpan.StartsWith("/*".AsSpan()))
                {
                    ReadWhile(span => !span.EndsWith("*/".AsSpan()));
                    continue;
                }

                break;
            }

            var text = CurrentSpan;

            if (text[0] == '"')
            {
                type = LanguageToken.String;
                // Starts from default state, so index 0 records the opening quote as the
                // terminator.
                return ReadWhile<TextLiteralState>(TextLiteralPredicate, default);
            }

            text = CurrentSpan;
            if (IsIdentifierChar(text[0]))
            {
                type = LanguageToken.Identifier;
                return ReadWhile(IsIdentifierChar);
            }

            text = CurrentSpan;
            var one = text.Slice(0, 1);
            type = one[0] switch
            {
                ';' => LanguageToken.Semicolon,
                '=' => LanguageToken.Equals,
                _ => LanguageToken.Unknown,
            };

            // Any other character is consumed alone, so each call advances at least one position.
            Position++;
            return one;
        }

        private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Accepts characters up to and including the closing terminator, then rejects the next
        /// one. A backslash toggles escape, so an escaped quote cannot close the string, while \\
        /// toggles back off. For "a\"b"x it accepts the six characters "a\"b" and stops at x.
        /// </summary>
        private static bool TextLiteralPredicate(char c, ref TextLiteralState state)
        {
            try
            {
                if(state.TerminatorRead)
                {
                    return false;
                }

                if(state.Index == 0)
                {
                    state.Terminator = c;
                    return true;
                }

                if(c == '\\') //Escape char
                {
                    state.Escape = !state.Escape;
                    return true;
                }

                if(state.Escape) //Skip if escape value
                {
                    state.Escape = false;
                    return true;
                }

                if(c == state.Terminator)
                {
                    state.TerminatorRead = true;
                    return true;
                }

                return true;
            }
            finally
            {
                // The finally block runs on every return, so Index counts each character examined.
                state.Index++;
            }
        }

        private struct TextLiteralState
        {
            public int Index;
            public char Terminator;
            public bool Escape;
            public bool TerminatorRead;
        }
    }
}
