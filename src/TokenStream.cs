/*
 * Source of tokens for SyntaxAnalyzer; a null from Next marks the end of input.
 */
namespace Connect.Client.QueryParser
{
    internal abstract class TokenStream
    {
        public abstract Token Next();
    }
}
