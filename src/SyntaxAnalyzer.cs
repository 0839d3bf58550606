/*
 * Builds a binary syntax tree from a token stream by recursive descent, with one method per token
 * kind; each method reads the next token and dispatches on its type. Operators, whether written or
 * an implied AND between adjacent operands, become nodes whose Left is the tree so far and whose
 * Right is the next operand. Evaluation therefore runs left to right with no precedence: "a b OR
 * c" yields OR(AND(a,b),c). Every method receives the same ref, so m_syntaxTree always holds the
 * current root. A "(" parks that root on m_stack and starts a fresh tree, and the matching ")"
 * pops it and grafts the group in.
 */
using System;
using System.Collections.Generic;

namespace Connect.Client.QueryParser
{
    internal sealed class SyntaxAnalyzer
    {
        private static readonly String DefaultOperator = BooleanOperator.AND;

        private TokenStream m_tokenStream;
        /// <summary>
        /// Root of the tree being built. Every ref parameter below aliases this field, so assigning
        /// node replaces the root.
        /// </summary>
        private SyntaxTreeNode m_syntaxTree;
        /// <summary>
        /// Enclosing trees of the open groups, innermost on top. A null entry means the group
        /// opened before any operand existed.
        /// </summary>
        private Stack<SyntaxTreeNode> m_stack;
        /// <summary>
        /// Token under analysis; each method loads the next one here before dispatching.
        /// </summary>
        private Token m_currentToken;

        public SyntaxAnalyzer(TokenStream tokenStream)
        {
            // A null stream is reported as a ParseException at construction instead of failing
            // inside Analyze.
            if (null == tokenStream)
            {
                throw new ParseException(Resource.SyntaxAnalyzerError);
            }
            m_tokenStream = tokenStream;
            m_stack = new Stack<SyntaxTreeNode>();
        }

        public SyntaxTreeNode Analyze()
        {
            // Discards groups left over from an earlier parse that ended by exception with entries
            // still pushed.
            m_stack.Clear();

            m_currentToken = m_tokenStream.Next();

            // An empty stream gives a null tree, not an error.
            if (m_currentToken == null)
            {
                return null;
            }

            // A query may only start with a term or "("; a leading operator or ")" is rejected.
            switch (m_currentToken.TokenType)
            {
                case Token.Type.Term:
                    AnalyzeTermToken(ref m_syntaxTree);
                    break;
                case Token.Type.BooleanOperator:
                    throw new ParseException(String.Format(Resource.AnalyzeBooleanOperatorError,
                        m_currentToken.Text));
                case Token.Type.LeftParenthesis:
                    AnalyzeLPToken(ref m_syntaxTree);
                    break;
                case Token.Type.RightParenthesis:
                    throw new ParseException(String.Format(Resource.AnalyzeRightParenthesisError,
                        m_currentToken.Text));
                default:
                    throw new ParseException(String.Format(Resource.AnalyzeDefaultError,
                        m_currentToken.Text));
            }

            // A group still open at the end of the query has no right parenthesis.
            if (m_stack.Count > 0)
            {
                throw new ParseException(Resource.SyntaxError);
            }

            // Every token has been read by here, because each method returns only once Next gives
            // null, after its recursive call for the following token.
            return m_syntaxTree;
        }

        // Analyze Term token.
        private void AnalyzeTermToken(ref SyntaxTreeNode node)
        {
            SyntaxTreeNode newNode =
                new SyntaxTreeNode(m_currentToken, null, null);

            // The term becomes the root of an empty tree, or the Right of an operator waiting for
            // its right operand. If that Right is already set, the term goes one level further
            // down, as the Right of that Right.
            if (null == node)
            {
                node = newNode;
            }
            else if (null == node.Right)
            {
                node.Right = newNode;
            }
            else
            {
                node.Right.Right = newNode;
            }

            m_currentToken = m_tokenStream.Next();

            if (m_currentToken == null)
            {
                return;
            }

            // Two operands in a row, as in "a b" or "a (b)", mean an implied AND, so the tree is
            // wrapped before the next operand is attached.
            if (m_currentToken.TokenType == Token.Type.Term ||
                m_currentToken.TokenType == Token.Type.LeftParenthesis)
            {
                AddDefaultOperator(ref node);
            }

            switch (m_currentToken.TokenType)
            {
                case Token.Type.Term:
                    AnalyzeTermToken(ref node);
                    break;
                case Token.Type.BooleanOperator:
                    AnalyzeOpToken(ref node);
                    break;
                case Token.Type.LeftParenthesis:
                    AnalyzeLPToken(ref node);
                    break;
                case Token.Type.RightParenthesis:
                    AnalyzeRPToken(ref node);
                    break;
                default:
                    throw new ParseException(String.Format(Resource.AnalyzeDefaultError,
                        m_currentToken.Text));
            }
        }

        // Analyze left parenthesis token.
        private void AnalyzeLPToken(ref SyntaxTreeNode node)
        {
            // The tree so far is saved and the root cleared, so the group builds its own subtree;
            // in "a OR (b c)", OR(a, null) waits on the stack.
            m_stack.Push(node);
            node = null;

            m_currentToken = m_tokenStream.Next();

            // A query ending in "(" leaves the saved tree on the stack, and Analyze raises the
            // error.
            if (m_currentToken == null)
            {
                return;
            }

            // Inside a new group only a term or a nested "(" may come first, the same rule as at
            // the start of a query.
            switch (m_currentToken.TokenType)
            {
                case Token.Type.Term:
                    AnalyzeTermToken(ref node);
                    break;
                case Token.Type.LeftParenthesis:
                    AnalyzeLPToken(ref node);
                    break;
                case Token.Type.BooleanOperator:
                    throw new ParseException(String.Format(Resource.AnalyzeLPTokenBooleanOperatorError,
                        m_currentToken.Text));
                case Token.Type.RightParenthesis:
                    throw new ParseException(String.Format(Resource.AnalyzeLPTokenRightParenthesisError,
                        m_currentToken.Text));
                default:
                    throw new ParseException(String.Format(Resource.AnalyzeDefaultError,
                        m_currentToken.Text));
            }
        }


        // Analyze right parenthesis token.
        private void AnalyzeRPToken(ref SyntaxTreeNode node)
        {
            // A ")" with no open group, as in "a)", is an error.
            if (m_stack.Count == 0)
            {
                throw new ParseException(String.Format(Resource.AnalyzeRPTokenError,
                    m_currentToken.Text));
            }

            // The group's subtree is grafted where a term would go: as the saved tree's Right, or
            // as its Right's Right when Right is set. With a null saved tree, as in "(a) b", the
            // group's subtree simply stays the root.
            SyntaxTreeNode temp = m_stack.Pop();
            if (null != temp)
            {
                if (null == temp.Right)
                {
                    temp.Right = node;
                    node = temp;
                }
                else
                {
                    temp.Right.Right = node;
                    node = temp;
                }
            }

            m_currentToken = m_tokenStream.Next();
            if (m_currentToken == null)
            {
                return;
            }

            // Term or group directly after a group means no operator was written, so the default
            // AND is wrapped around the current tree first.
            if (m_currentToken.TokenType == Token.Type.Term ||
                m_currentToken.TokenType == Token.Type.LeftParenthesis)
            {
                AddDefaultOperator(ref node);
            }

            switch (m_currentToken.TokenType)
            {
                case Token.Type.Term:
                    AnalyzeTermToken(ref node);
                    break;
                case Token.Type.BooleanOperator:
                    AnalyzeOpToken(ref node);
                    break;
                case Token.Type.LeftParenthesis:
                    AnalyzeLPToken(ref node);
                    break;
                case Token.Type.RightParenthesis:
                    AnalyzeRPToken(ref node);
                    break;
                default:
                    throw new ParseException(String.Format(Resource.AnalyzeDefaultError,
                        m_currentToken.Text));
            }
        }

        // Analyze operator token.
        private void AnalyzeOpToken(ref SyntaxTreeNode node)
        {
            // The tree so far becomes the Left operand, so chained operators group to the left: "a
            // OR b AND c" becomes AND(OR(a,b),c).
            SyntaxTreeNode newNode =
                new SyntaxTreeNode(m_currentToken, null, null);
            newNode.Left = node;
            node = newNode;

            m_currentToken = m_tokenStream.Next();
            // A trailing operator would leave a node with an empty Right, so it is an error.
            if (m_currentToken == null)
            {
                throw new ParseException(Resource.SyntaxError);
            }

            // An operator must be followed by an operand, either a term or a group.
            switch (m_currentToken.TokenType)
            {
                case Token.Type.Term:
                    AnalyzeTermToken(ref node);
                    break;
                case Token.Type.LeftParenthesis:
                    AnalyzeLPToken(ref node);
                    break;
                case Token.Type.BooleanOperator:
                    throw new ParseException(String.Format(Resource.AnalyzeOpTokenBooleanOperatorError,
                        m_currentToken.Text));
                case Token.Type.RightParenthesis:
                    throw new ParseException(String.Format(Resource.AnalyzeOpTokenRightParenthesisError,
                        m_currentToken.Text));
                default:
                    throw new ParseException(String.Format(Resource.AnalyzeDefaultError,
                       m_currentToken.Text));
            }
        }

        // Set the default operator to AND operator if no operator is provided between two words
        private static void AddDefaultOperator(ref SyntaxTreeNode node)
        {
            // The new AND node takes the current tree as Left and leaves Right null for the
            // operand the caller analyzes next.
            Token defOp = new Token(DefaultOperator, Token.Type.BooleanOperator);
            SyntaxTreeNode temp = new SyntaxTreeNode(defOp, null, null);
            temp.Left = node;
            node = temp;
        }
    }
}
