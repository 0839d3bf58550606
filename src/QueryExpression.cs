/*
 * Text of the query syntax symbols. Tokenizer matches single-character symbols by their first
 * char, as in LeftParenthesis[0]. During normalization it rewrites "NOT " and "- " into Minus, and
 * Plus into an AND operator.
 */
namespace Connect.Client.QueryParser
{
    internal static class QueryExpression
    {
        public const string NOT = "NOT";
        public const string Plus = "+";
        public const string Minus = "-";
        public const string LeftParenthesis = "(";
        public const string RightParenthesis = ")";
        public const string Colon = ":";
        public const string Quote = "\"";
        public const string WhiteSpace = " ";
        public const string LessThan = "<";
        public const string LessThanOrEqual = "<=";
        public const string GreaterThan = ">";
        public const string GreaterThanOrEqual = ">=";
        public const string Equal = "=";
        public const string Range = "..";
        public const string EmptyBraces = "[]";
    }
}
