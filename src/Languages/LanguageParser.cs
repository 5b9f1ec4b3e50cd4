/*
 * Turns localization source text into id-to-text entries. Parse pulls tokens from a Lexer and
 * expects repeated statements of the form id = "text" "more";. The id may be a bare identifier or
 * a quoted string, and adjacent quoted pieces are joined. ExpandToken strips the quotes from
 * string tokens and resolves backslash escapes. Any other layout throws, and the dictionary keeps
 * the entries stored before the error.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Elnevel.Languages
{
    public static class LanguageParser
    {
        public static void Parse(string file, Dictionary<string, string> language)
        {
            Lexer tokenizer = new Lexer(file);

            LanguageToken type;
            var token = tokenizer.NextToken(out type);

            string id = string.Empty;

            while (type != LanguageToken.EndOfData)
            {
                if(type == LanguageToken.Identifier || type == LanguageToken.String)
                {
                    // A quoted id is unescaped just like a value, so "MENU_OPEN" and MENU_OPEN
                    // store the same key.
                    id = ExpandToken(token, type);

                    //Equals operator
                    tokenizer.NextToken(out type);

                    if (type != LanguageToken.Equals)
                    {
                        throw new InvalidDataException("No equals found at id '" + id + "'.");
                    }

                    //fetch text
                    token = tokenizer.NextToken(out type);
                    // The first value token is taken whatever its type, so an identifier after the
                    // equals sign is stored as literal text.
                    string content = ExpandToken(token, type);

                    //append text
                    token = tokenizer.NextToken(out type);
                    // Adjacent strings are concatenated: "Hello, " "world" gives Hello, world.
                    while (type == LanguageToken.String)
                    {
                        content += ExpandToken(token, type);
                        token = tokenizer.NextToken(out type);
                    }

                    //find semicolon
                    if (type != LanguageToken.Semicolon)
                    {
                        throw new InvalidDataException("No semicolon found at id '" + id + "'.");
                    }

                    //store text
                    language[id] = content;
                }
                else
                {
                    throw new Exception($"Found unexpected token '{type}'.");
                }

                // Reads the first token of the next statement, after the semicolon.
                token = tokenizer.NextToken(out type);
            }
        }

        private static string ExpandToken(ReadOnlySpan<char> token, LanguageToken type)
        {
            // An empty span occurs for the end-of-data token, which Parse can pass here as a
            // value.
            if (token.IsEmpty)
            {
                return string.Empty;
            }

            //remove literal characters
            if (type == LanguageToken.String)
            {
                //remove " from beginning and end
                token = token.Slice(1, token.Length - 2);
                var builder = new StringBuilder(token.Length);

                //find escape characters
                for (int i = 0; i < token.Length; ++i)
                {
                    // A backslash pairs with the next character. An n or r becomes a newline or
                    // carriage return, t becomes four spaces, and any other character is kept as
                    // itself, so \" gives " and \\ gives \. A backslash in the last position is
                    // copied as is.
                    if (token[i] == '\\' && i + 1 < token.Length)
                    {
                        var next = token[++i];

                        //handle new line, tab, and carriage return
                        switch (next)
                        {
                            case 'n': builder.Append('\n'); continue;
                            case 'r': builder.Append('\r'); continue;
                            case 't': builder.Append("    "); continue; //substitute tabs for spaces;
                        }

                        builder.Append(next);
                    }
                    else
                    {
                        builder.Append(token[i]);
                    }
                }

                return builder.ToString();
            }
            else
            {
                return token.ToString();
            }
        }
    }
}
