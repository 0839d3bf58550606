/*
 * A lexical token made of its text and its kind, produced by Tokenizer and consumed by
 * SyntaxAnalyzer. Two tokens are equal only when they have the same runtime type, the same kind,
 * and texts that match ordinally, which is case-sensitive.
 */
using System;
using System.Globalization;

namespace Connect.Client.QueryParser
{
    internal class Token
    {
        public enum Type
        {
            /// <summary>
            /// NotSet is the enum's default value; SyntaxAnalyzer rejects tokens of this kind
            /// through its default cases.
            /// </summary>
            NotSet, Term, BooleanOperator, LeftParenthesis, RightParenthesis
        }

        public Token(string text, Type type)
        {
            Text = text;
            TokenType = type;
        }

        public string Text { get; set; }

        public Type TokenType { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (GetType() != obj.GetType())
            {
                return false;
            }

            var t = (Token)obj;
            if (0 != String.Compare(Text, t.Text, StringComparison.Ordinal) ||
                (!TokenType.Equals(t.TokenType)))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode() + TokenType.GetHashCode();
        }

        public override string ToString()
        {
            // Gives the kind, then the text, for example "Term:abc".
            return String.Format(CultureInfo.InvariantCulture, "{0}:{1}", TokenType.ToString(), Text);
        }
    }
}
