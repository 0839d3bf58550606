using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Connect.Client.QueryParser
{
    /// <summary>
    /// Rewrites the query text in Normalize, then splits it into tokens one at a time on
    /// whitespace, parentheses and quotes.
    /// </summary>
    internal sealed class Tokenizer : TokenStream
    {
        private readonly char[] m_queryArray;
        private int m_index;

        public Tokenizer(string input)
        {
            m_queryArray = Normalize(input).ToCharArray();
        }

        private static string Normalize(string input)
        {
            // Escape any quoted text in the input
            string[] split = input.Split(QueryExpression.Quote.ToCharArray());
            StringBuilder firstExpansion = new StringBuilder();
            for (int i = 0; i < split.Length; i = i + 2)
            {
                // Every even piece followed by quoted text gets a quote pair; an unclosed quote
                // thus keeps its trailing text, closed at the end of the query.
                if ((i + 1) < split.Length)
                {
                    firstExpansion.AppendFormat("{0}\"\"", split[i]);
                }
                else
                {
                    firstExpansion.Append(split[i]);
                }
            }

            // Normalize Operators
            string normalized = firstExpansion.ToString();
            // Both "NOT x" and "- x" become "-x", and every "+" becomes the AND operator text,
            // with no space added around it.
            normalized = normalized.Replace(@"NOT ", QueryExpression.Minus);
            normalized = normalized.Replace(@"- ", QueryExpression.Minus);
            normalized = normalized.Replace(QueryExpression.Plus, BooleanOperator.AND);
            
            // Remove all whitespace after the colon and before the term value ignore case on names
            normalized = new Regex(@"(?<=\w)\s+(?=:)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);
            normalized = new Regex(@"(?<=:)\s+(?=\S)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);

            // Remove all whitespace before a range operator and after the range operator
            normalized = new Regex(@"(?<=\S)\s+(?=\.\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);
            normalized = new Regex(@"(?<=\.\.)\s+(?=\S)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);

            // Remove all whitespace between a relational operator(>, <, >=, <=) and range operator
            // and also remove all the whitespace after relational operator.
            normalized = new Regex(@"(?<=(\w|:){1})\s+(?=(>=|<=|>|<|=))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);
            normalized = new Regex(@"(?<=(>=|<=|>|<|=))\s+(?=\S{1})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Replace(normalized, string.Empty);

            input = normalized;

            // Restore the original string
            int searchIndex = 0;
            // Each quoted text goes into the next empty "" pair; searchIndex moves past the text
            // just inserted so the next search finds the next pair.
            for (int i = 1; i < split.Length; i = i + 2)
            {
                int index = input.IndexOf(QueryExpression.Quote, searchIndex);
                if (-1 != index)
                {
                    input = input.Insert(index + 1, split[i]);
                    searchIndex = index + split[i].Length + 2;
                }
            }

            // Process Date/Time Strings
            string regexString = string.Format(CultureInfo.InvariantCulture,
                @"(?<=:?(>=|<=|>|<|=)?)([A-Za-z]+ [A-Za-z]+)");
            MatchCollection datetimeMatches = new Regex(regexString, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)
                .Matches(input);
            foreach (Match match in datetimeMatches)
            {
                if (RelativeDate.IsRelativeDate(match.Value))
                {
                    input = input.Replace(match.Value, string.Format(CultureInfo.InvariantCulture, "\"{0}\"", match.Value));
                }
            }

            // Process OR queries
            MatchCollection matchCollection = new Regex(@"(?<name>-?\w*:?(>=|<=|>|<|=)?)\((?<values>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Matches(input);
            foreach (Match match in matchCollection)
            {
                string query = match.Groups[0].Value;
                string name = match.Groups["name"].Value;
                string values = match.Groups["values"].Value;

                // If the name (field) is followed by a value enclosed in parentheses, then the value(s) could be:
                // 1. An operator can make the query:
                //      name:(value OR value) => (name:value OR name:value)
                //      name:(value AND value) => (name:value AND name:value)
                //
                // 2. An Exclude( - ) operator can exclude a value from the search:
                //      name:(value -value) => (name:value name:-value)
                //      name:(value -value OR value) => (name:value name:-value OR name:value)
                //
                // 3. An Include( + ) operator can match a value in the results:
                //      name:(value +value) => (name:value name:+value)
                //      name:(value +value OR value) => (name:value name:+value OR name:value)
                //
                // 4. A Quote(") can match the exact phrase inside double quotes:
                //      name:("value value") OR name:("value value)
                string regexForORValue = string.Format(CultureInfo.InvariantCulture,
                    @"(\w+:\S+|[^{0}\s]+|{0}[^{0}]+{0})", "\"");
                MatchCollection result = new Regex(regexForORValue, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Matches(values);

                var sb = new StringBuilder();
                sb.Append("(");

                foreach (Match sub in result)
                {
                    if (BooleanOperator.IsBooleanOperator(sub.Value))
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0} ", sub.Value);
                    }
                    else
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1} ", name, sub.Value);
                    }
                }

                // Removes the trailing space after the last value; if no value matched, this
                // removes the opening "(" instead.
                sb.Remove(sb.Length - 1, 1);
                sb.Append(")");

                input = input.Replace(query, sb.ToString());
            }

            return input;
        }

        public override Token Next()
        {
            int startPos = 0;
            bool inQuotes = false;
            var sb = new StringBuilder();

            while (true)
            {
                // At end of input a token in progress is returned; otherwise null marks the end of
                // the stream.
                if (m_index == m_queryArray.Length)
                {
                    if (startPos > 0)
                    {
                        break;
                    }

                    return null;
                }

                char queryChar = m_queryArray[m_index++];

                // Check whether the character is a left parenthesis
                if (QueryExpression.LeftParenthesis[0] == queryChar)
                {
                    // A parenthesis ends a token in progress and is stepped back over, so the next
                    // call returns it alone.
                    if (startPos > 0)
                    {
                        --m_index;
                        break;
                    }
                    return new Token(queryChar.ToString(CultureInfo.InvariantCulture), Token.Type.LeftParenthesis);
                }

                // Check whether the character is a right parenthesis
                if (QueryExpression.RightParenthesis[0] == queryChar)
                {
                    if (startPos > 0)
                    {
                        --m_index;
                        break;
                    }
                    return new Token(queryChar.ToString(CultureInfo.InvariantCulture), Token.Type.RightParenthesis);
                }

                // Check whether the character is a double quote
                if (QueryExpression.Quote[0] == queryChar)
                {
                    // Quotes stay in the term text; whitespace inside them is kept instead of
                    // ending the token.
                    inQuotes = !inQuotes;
                    sb.Append(queryChar);
                    startPos++;
                    continue;
                }

                // Check whether the character is a wildcard
                if ('*' == queryChar)
                {
                    // A "*" ends a token in progress and is kept in it.
                    if (startPos > 0)
                    {
                        sb.Append(queryChar);
                        break;
                    }

                    // A lone "*" as the last character of a longer query is dropped.
                    if (m_index == m_queryArray.Length && m_queryArray.Length != 1)
                    {
                        continue;
                    }
                    
                    sb.Append(queryChar);
                    startPos++;
                    continue;
                }

                // Check whether the character is a whitespace
                if (Char.IsWhiteSpace(queryChar))
                {
                    if (startPos > 0)
                    {
                        if (!inQuotes)
                        {
                            break;
                        }
                        sb.Append(queryChar);
                    }
                    continue;
                }

                sb.Append(queryChar);
                startPos++;
            }

            // A token that reads as a boolean operator becomes an operator token, even if it was
            // meant as a search word.
            if (BooleanOperator.IsBooleanOperator(sb.ToString()))
            {
                return new Token(sb.ToString(), Token.Type.BooleanOperator);
            }
            return new Token(sb.ToString(), Token.Type.Term);
        }
    }
}
