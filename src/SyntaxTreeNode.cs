/*
 * Binary tree node holding a token. SyntaxAnalyzer builds terms as leaves and gives operators
 * their operands as Left and Right.
 */
namespace Connect.Client.QueryParser
{
    internal sealed class SyntaxTreeNode
    {
        public SyntaxTreeNode(Token data, SyntaxTreeNode left, SyntaxTreeNode right)
        {
            Data = data;
            Left = left;
            Right = right;
        }

        public SyntaxTreeNode Left { get; set; }
        public SyntaxTreeNode Right { get; set; }
        public Token Data { get; set; }
    }
}
