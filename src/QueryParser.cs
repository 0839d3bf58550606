/*
 * Turns a search string into a tree of Query objects. Parse runs a Tokenizer through a
 * SyntaxAnalyzer and walks the resulting tree bottom-up: operator nodes become AND or OR queries
 * over their two children, and each term leaf is split by a regex into a negation dash, an
 * optional property name and a value. The value is then offered to an ordered chain of handlers
 * for empty braces, KB/MB sizes, dates, numeric ranges and plain text, and the first non-null
 * query wins. Every leaf built here passes through ToMappedQuery, so configured substitute
 * properties widen it into an OR group. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Connect.Client.QueryParser.Configuration;
using System.Globalization;

namespace Connect.Client.QueryParser
{
    public sealed class QueryParser
    {
        delegate Query TermTokenHandler(string name, string value);
        /// <summary>
        /// Property name given to terms written without a "name:" prefix.
        /// </summary>
        public static readonly string DefaultPropertyName = "*";

        public Query Parse(string query)
        {
            Tokenizer tokenizer = new Tokenizer(query);
            SyntaxAnalyzer analyzer = new SyntaxAnalyzer(tokenizer);
            SyntaxTreeNode root = analyzer.Analyze();
            if (root == null) { return null; }

            return RecursivelyBuildQuery(root);
        }

        /// <summary>
        /// Post-order walk: both children are built before their operator node, and a missing child
        /// becomes a null entry in the array passed on.
        /// </summary>
        private static Query RecursivelyBuildQuery(SyntaxTreeNode node)
        {
            if (node == null) { return null; }
            if (node.Data.TokenType == Token.Type.Term)
            {
                return ConvertTermTokenToQuery(node.Data);
            }

            Query leftQuery = RecursivelyBuildQuery(node.Left);
            Query rightQuery = RecursivelyBuildQuery(node.Right);

            return ConvertOperatorTokenToQuery(node.Data, new Query[] { leftQuery, rightQuery });
        }

        private static Query ConvertTermTokenToQuery(Token token)
        {
            if (token.TokenType != Token.Type.Term) { throw new ArgumentException("Token type is not Term."); }

            // (?<not>-?) match - is zero or one time.
            // (?<name>[^"]+) match any non-quote character one or more times.
            // () optional match group.
            // ? is make sure match the character is zero or one time.

            string pattern = @"^(?<not>-?)({0}?(?<name>[^{0}]+){0}?:)?(?<value>(>=|<=|>|<|=)?{0}?[^{0}]*{0}?((\.\.|>=|<=|>|<|=){0}?[^{0}]*{0}?)?)$";
            // With the quote character put in for {0}, the pattern splits text such as -size:>10KB
            // into not "-", name "size" and value ">10KB". Quotes around the name are allowed and
            // dropped, while the value keeps its quotes, an optional leading comparison and an
            // optional ".." or second comparison part. Text that fits none of this raises a syntax
            // error.
            Match m = new Regex(string.Format(CultureInfo.InvariantCulture, pattern, "\""), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(token.Text);
            if (!m.Success) { throw new ParseException(Resource.SyntaxError); }

            Query result = null;

            string not = m.Groups["not"].Value;
            string name = m.Groups["name"].Value;
            string value = m.Groups["value"].Value;

            // Negation travels as a leading dash on the property name, so -foo becomes name "-*"
            // with value "foo".
            if (!string.IsNullOrEmpty(name))
            {
                name = not + name;
            }
            else
            {
                name = not + DefaultPropertyName;
            }

            // Order matters because the patterns overlap: "10KB" also fits the date handler's
            // letter-and-digit class, so the unit handler must see it first.
            // DefaultTermTokenHandler always returns a query, so the loop ends there at the
            // latest.
            List<TermTokenHandler> handlers = new List<TermTokenHandler>()
            {
                EmptyBracesHandler,
                UnitExpressionHandler,
                DateTimeHandler,
                RangeOperatorHandler,
                RangeExpressionHandler,
                DefaultTermTokenHandler
            };

            foreach (TermTokenHandler handler in handlers)
            {
                result = handler(name, value);
                if (result != null) { return result; }
            }

            return result;
        }

        private static Query EmptyBracesHandler(string propName, string value)
        {
            Query retVal = null;

            // Formatted with "[]", the pattern is ^\[]$, matching only the literal text "[]",
            // which becomes an equality test against an empty string.
            string pattern = @"^\{0}$";
            Match m = new Regex(string.Format(CultureInfo.InvariantCulture, pattern, "[]"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);
            if (m.Success)
            {
                retVal = new Query(new Term(propName, Term.Operators.Equal, string.Empty)).ToMappedQuery();
            }

            return retVal;
        }

        private static Query DateTimeHandler(string propName, string value)
        {
            // First shape: an optional operator, a date made of letters, digits, slashes and
            // spaces, then optionally a second operator and date, as in >past30days<past7days.
            // Quotes are removed before matching so a quoted date still fits.
            string pattern = string.Format(CultureInfo.InvariantCulture, @"^(?<lop>(>=|<=|>|<|=)?)(?<ldate>[A-Za-z0-9/ ]+)((?<rop>(>=|<=|>|<|=))(?<rdate>[A-Za-z0-9/ ]+))?$");
            Match m = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value.Replace("\"", string.Empty));

            if (m.Success)
            {
                string op = m.Groups["lop"].Value;
                string date = m.Groups["ldate"].Value.ToLowerInvariant();
                bool treatAsString = false;
                // A bare or "=" date on the left also matches its lower-cased text as a Contains
                // term; comparison forms and the right-hand part never do.
                if (op == "=" || op == string.Empty)
                {
                    treatAsString = true;
                }

                Query leftQuery = null;
                if (RelativeDate.IsRelativeDate(date))
                {
                    leftQuery = BuildRelativeDateQuery(propName, op, date, treatAsString);
                }
                else
                {
                    leftQuery = BuildDateQuery(propName, op, date, treatAsString);
                }

                // A part that is neither a known relative date nor parseable makes the whole
                // handler return null, so later handlers get to try the value.
                if (leftQuery == null) { return null; }
                if (m.Groups["rdate"].Value.Length == 0) { return leftQuery; }

                op = m.Groups["rop"].Value;
                date = m.Groups["rdate"].Value.ToLowerInvariant();
                Query rightQuery = null;
                if (RelativeDate.IsRelativeDate(date))
                {
                    rightQuery = BuildRelativeDateQuery(propName, op, date, false);
                }
                else
                {
                    rightQuery = BuildDateQuery(propName, op, date, false);
                }

                if (rightQuery == null) { return null; }

                Query root = new Query(Query.BooleanOperators.AND);
                root.Queries.AddRange(new Query[] { leftQuery, rightQuery });

                return root;
            }
            else
            {
                // Second shape, a..b: the left date's range start becomes a >= bound and the right
                // date's range end a <= bound, joined by AND. This match runs on the value with
                // its quotes still present.
                pattern = string.Format(CultureInfo.InvariantCulture, @"^(?<ldate>[A-Za-z0-9/ ]+)(\.\.)(?<rdate>[A-Za-z0-9/ ]+)$");
                m = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);
                if (m.Success)
                {
                    string date = m.Groups["ldate"].Value.ToLowerInvariant();
                    Query leftQuery = null;
                    if (RelativeDate.IsRelativeDate(date))
                    {
                        leftQuery = BuildRelativeDateQuery(propName, ">=", date, false);
                    }
                    else
                    {
                        leftQuery = BuildDateQuery(propName, ">=", date, false);
                    }

                    if (leftQuery == null) { return null; }

                    Query rightQuery = null;
                    date = m.Groups["rdate"].Value.ToLowerInvariant();
                    if (RelativeDate.IsRelativeDate(date))
                    {
                        rightQuery = BuildRelativeDateQuery(propName, "<=", date, false);
                    }
                    else
                    {
                        rightQuery = BuildDateQuery(propName, "<=", date, false);
                    }

                    if (rightQuery == null) { return null; }

                    Query root = new Query(Query.BooleanOperators.AND);
                    root.Queries.AddRange(new Query[] { leftQuery, rightQuery });

                    return root;
                }
            }

            return null;
        }

        private static Query BuildDateQuery(string propName, string op, string value, bool treatAsString)
        {
            // Numeric formats put the month first and are parsed with the invariant culture, so
            // the month always precedes the day whatever the user's locale.
            string[] fussyDateFormats =
            {
                "M/dd/y",
                "MM/dd/y",
                "M/d/y",
                "MM/d/y",
                "M/dd/yy",
                "MM/dd/yy",
                "M/d/yy",
                "MM/d/yy",
                "M/dd/yyyy",
                "MM/dd/yyyy",
                "M/d/yyyy",
                "MM/d/yyyy",
                "M/dd",
                "MM/dd",
                "MM/d",
                "M/d",
            };

            // Month-name formats, parsed with the current culture so localized month names are
            // recognised.
            string[] vagueDateFormats =
            {
                "MMM",
                "MMMM",
                "MMMMyyyy",
                "MMMyyyy",
            };

            DateTime dateTime;
            DateTime fromDate = DateTime.MinValue;
            DateTime toDate = DateTime.MaxValue;

            // Tried in order: exact numeric formats, month-name formats, then the culture's
            // general parser; the first success fixes the range, and text none of them accepts
            // returns null.
            if (DateTime.TryParseExact(value, fussyDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime))
            {
                // dateTime use unspecified as default, maybe it's not safe.
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                DateTimeUtil.GetDateTimeRange(dateTime, out fromDate, out toDate);
            }
            else if (DateTime.TryParseExact(value, vagueDateFormats, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime))
            {
                // dateTime use unspecified as default, maybe it's not safe.
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                // Also passes the parsed month's day count, for example 29 for February in a leap
                // year, along with the date.
                DateTimeUtil.GetDateTimeRange(dateTime, DateTime.DaysInMonth(dateTime.Year, dateTime.Month), out fromDate, out toDate);
            }
            else if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime))
            {
                // dateTime use unspecified as default, maybe it's not safe.
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                DateTimeUtil.GetDateTimeRange(dateTime, out fromDate, out toDate);
            }
            else
            {
                return null;
            }

            return BuildRangeDateQuery(propName, value, op, fromDate, toDate, treatAsString);
        }

        private static Query BuildRelativeDateQuery(string propName, string op, string date, bool treatAsString)
        {
            DateTime fromDate;
            DateTime toDate;
            // DateTimeUtil resolves the relative name to a from/to pair; a false result means the
            // name is not understood and the handler chain moves on.
            bool isSuccess = DateTimeUtil.GetDateTimeRange(date, out fromDate, out toDate);
            if (!isSuccess) { return null; }

            return BuildRangeDateQuery(propName, date, op, fromDate, toDate, treatAsString);
        }

        private static Query BuildSingleDateQuery(string propName, string value, string op, DateTime date, bool treatAsString)
        {
            // An empty operator means equality with the exact instant; with treatAsString the raw
            // text is also matched by Contains under an OR.
            Query dateQuery =
                new Query(new Term(propName, op.Length == 0 ? Term.Operators.Equal : Term.ConvertToOperator(op),
                date.ToSearchDateString())).ToMappedQuery();

            if (!treatAsString)
            {
                return dateQuery;
            }
            else
            {
                Query stringQuery =
                    new Query(new Term(propName, Term.Operators.Contains,
                    value)).ToMappedQuery();

                Query root = new Query(Query.BooleanOperators.OR);
                root.Queries.AddRange(new Query[] { dateQuery, stringQuery });

                return root;
            }
        }

        private static Query BuildRangeDateQuery(string propName, string value, string op, DateTime fromDate, DateTime toDate, bool treatAsString)
        {
            Query dateQuery = null;
            string fromDateString = fromDate.ToSearchDateString();
            string toDateString = toDate.ToSearchDateString();
            // An exact date becomes from <= x < to, a half-open span. ">" and "<=" compare with
            // the range end, so > means after the whole span and <= includes all of it; "<" and
            // ">=" compare with the range start.
            switch (op)
            {
                case "":
                case "=":
                    Query q1 = new Query(new Term(propName, Term.Operators.GreaterThanOrEqual, fromDateString)).ToMappedQuery();
                    Query q2 = new Query(new Term(propName, Term.Operators.LessThan, toDateString)).ToMappedQuery();
                    dateQuery = new Query(Query.BooleanOperators.AND);
                    dateQuery.Queries.AddRange(new Query[] { q1, q2 });
                    break;
                case ">":
                case "<=":
                    dateQuery = new Query(new Term(propName, Term.ConvertToOperator(op), toDateString)).ToMappedQuery();
                    break;
                case "<":
                case ">=":
                    dateQuery = new Query(new Term(propName, Term.ConvertToOperator(op), fromDateString)).ToMappedQuery();
                    break;
            }

            if (!treatAsString)
            {
                return dateQuery;
            }
            else
            {
                // ORs the date condition with a Contains match on the typed text, so either one
                // may satisfy the term.
                Query stringQuery =
                    new Query(new Term(propName, Term.Operators.Contains,
                    value)).ToMappedQuery();

                Query root = new Query(Query.BooleanOperators.OR);
                root.Queries.AddRange(new Query[] { dateQuery, stringQuery });

                return root;
            }
        }

        private static Query UnitExpressionHandler(string propName, string value)
        {
            // Matches an optional operator, a number and a KB or MB unit, optionally followed by a
            // second operator, number and unit; IgnoreCase lets "kb" through. For example >1KB<5MB
            // gives an AND of the two bounds.
            string pattern = string.Format(CultureInfo.InvariantCulture,
                @"^(?<lop>(>=|<=|>|<|=)?)(?<ldata>\d+\.?\d*)(?<lunit>{0}|{1})((?<rop>(>=|<=|>|<|=))(?<rdata>\d+\.?\d*)(?<runit>{0}|{1}))?$",
                Unit.KB, Unit.MB);

            Match m = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);
            if (m.Success)
            {
                string op = m.Groups["lop"].Value;
                string data = m.Groups["ldata"].Value;
                string unit = m.Groups["lunit"].Value;

                // Each bound is an OR of the converted number and the text as typed, such as 1500
                // or 1.5KB.
                Query leftQuery = BuildSingleUnitQuery(propName, Term.ConvertToOperator(op), data, unit, true);

                if (m.Groups["rdata"].Value.Length == 0) { return leftQuery; }

                op = m.Groups["rop"].Value;
                data = m.Groups["rdata"].Value;
                unit = m.Groups["runit"].Value;

                Query rightQuery = BuildSingleUnitQuery(propName, Term.ConvertToOperator(op), data, unit, true);

                Query root = new Query(Query.BooleanOperators.AND);
                root.Queries.AddRange(new Query[] { leftQuery, rightQuery });

                return root;
            }
            else
            {
                // Range form 1KB..2MB becomes >= 1000 AND <= 2000000, matching converted numbers
                // only.
                pattern = string.Format(CultureInfo.InvariantCulture,
                @"^(?<ldata>\d+\.?\d*)(?<lunit>{0}|{1})(\.\.)(?<rdata>\d+\.?\d*)(?<runit>{0}|{1})$",
                Unit.KB, Unit.MB);

                m = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);
                if (m.Success)
                {
                    string data = m.Groups["ldata"].Value;
                    string unit = m.Groups["lunit"].Value;
                    Query leftQuery = BuildSingleUnitQuery(propName, Term.Operators.GreaterThanOrEqual, data, unit, false);

                    data = m.Groups["rdata"].Value;
                    unit = m.Groups["runit"].Value;
                    Query rightQuery = BuildSingleUnitQuery(propName, Term.Operators.LessThanOrEqual, data, unit, false);

                    Query root = new Query(Query.BooleanOperators.AND);
                    root.Queries.AddRange(new Query[] { leftQuery, rightQuery });
                    return root;
                }
            }

            return null;
        }

        private static Query BuildSingleUnitQuery(string propName, Term.Operators op, string data, string unit, bool treatAsString)
        {
            // ConvertToDefaultUnit scales by powers of 1000 and returns invariant-culture text.
            string value = Unit.ConvertToDefaultUnit(data, unit).ToString(CultureInfo.InvariantCulture);
            if (value == null) { return null; }

            Query root = new Query(new Term(propName, op, value)).ToMappedQuery();

            if (!treatAsString)
            {
                return root;
            }
            else
            {
                // This second leaf keeps the number and unit exactly as typed, with no space
                // between them.
                Query dataWithUnit = new Query(new Term(propName, op, data + unit)).ToMappedQuery();

                Query dataWithUnitRoot = new Query(Query.BooleanOperators.OR);
                dataWithUnitRoot.Queries.AddRange(new Query[] { root, dataWithUnit });

                return dataWithUnitRoot;
            }
        }

        private static Query RangeOperatorHandler(string propName, string value)
        {
            Query retVal = null;
            // Accepts two numbers around "..", either allowed a leading minus, as in 5..10, which
            // splits into >= 5 AND <= 10; the numbers stay as typed text.
            Match m = new Regex(@"^(-?\d+.?\d*)(\.\.){1}(-?\d+.?\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);
            if (m.Success)
            {
                string[] parts = value.Split(new string[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                retVal = new Query(Query.BooleanOperators.AND);
                retVal.Queries.Add(new Query(new Term(propName, Term.Operators.GreaterThanOrEqual, parts[0])).ToMappedQuery());
                retVal.Queries.Add(new Query(new Term(propName, Term.Operators.LessThanOrEqual, parts[1])).ToMappedQuery());
            }

            return retVal;
        }

        private static Query RangeExpressionHandler(string propName, string value)
        {
            Query retVal = null;
            // Matches two operator-and-number parts written back to back, as in >5<10, which
            // becomes an AND of >5 and <10.
            Match m = new Regex(@"^(?<part1>(>=|<=|>|<|=)(-?\d+.?\d*))(?<part2>(>=|<=|>|<|=)(-?\d+.?\d*))$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(value);

            if (m.Success)
            {
                string part1 = m.Groups["part1"].Value;
                string part2 = m.Groups["part2"].Value;

                Term.Operators op;
                string v;
                GetOperatorAndValue(part1, out op, out v);
                Query leftQuery = new Query(new Term(propName, op, v)).ToMappedQuery();

                GetOperatorAndValue(part2, out op, out v);
                Query rightQuery = new Query(new Term(propName, op, v)).ToMappedQuery();

                retVal = new Query(Query.BooleanOperators.AND);
                retVal.Queries.AddRange(new Query[] { leftQuery, rightQuery });
            }

            return retVal;
        }

        private static Query DefaultTermTokenHandler(string propName, string value)
        {
            Term.Operators op;
            string v;
            GetOperatorAndValue(value, out op, out v);

            // if not phrase and reset phrase
            if (!v.StartsWith("\"") && !v.EndsWith("\""))
            {
                v = new Regex(@"\*{1,}").Replace(v, "*");
            }

            v = v.Replace("\"", string.Empty);

            return new Query(new Term(propName, op, v)).ToMappedQuery();
        }

        private static void GetOperatorAndValue(string opAndValue, out Term.Operators op, out string value)
        {
            // Defaults to Contains on the whole text. A value quoted at both ends becomes Equal
            // and keeps its quotes for the caller to strip. Otherwise a leading comparison is
            // split off, with >= and <= listed before > and < so >=5 reads as >= and 5, not > and
            // =5.
            op = Term.Operators.Contains;
            value = opAndValue;

            if (opAndValue.StartsWith("\"") && opAndValue.EndsWith("\""))
            {
                value = opAndValue;
                op = Term.Operators.Equal;
                return;
            }

            Match m = new Regex(@"^(>=|<=|>|<|=)(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(opAndValue);
            if (m.Success)
            {
                op = Term.ConvertToOperator(m.Groups[1].Value);
                value = m.Groups[2].Value;
            }
        }

        private static Query ConvertOperatorTokenToQuery(Token token, Query[] queries)
        {
            if (token.TokenType != Token.Type.BooleanOperator) { throw new ArgumentException("Token type is not Operator."); }

            // Only the exact upper-case words AND and OR are accepted, compared ordinally, and any
            // other operator text is a syntax error. Children are added in the order given, left
            // then right.
            Query.BooleanOperators booleanOp = Query.BooleanOperators.AND;
            if (String.Compare(token.Text, BooleanOperator.AND, StringComparison.Ordinal) == 0)
            {
                booleanOp = Query.BooleanOperators.AND;
            }
            else if (String.Compare(token.Text, BooleanOperator.OR, StringComparison.Ordinal) == 0)
            {
                booleanOp = Query.BooleanOperators.OR;
            }
            else
            {
                throw new ParseException(Resource.SyntaxError);
            }

            Query retVal = new Query(booleanOp);

            foreach (Query q in queries)
            {
                retVal.Queries.Add(q);
            }

            return retVal;
        }
    }
}
