/*
 * Tests the query parser library from outside. Most tests parse text with QueryParser.Parse,
 * flatten the resulting Query tree with Dump, and compare the result to an expected one-line
 * string. Expected date values are built at run time from local times converted to UTC, so they
 * hold in any time zone. Error cases check that ParseException carries the exact Resource message.
 * The last tests call Query, Term and DateTimeUtil directly.
 */
using System;
using System.Globalization;
using System.Linq;
using Connect.Client.QueryParser;
using Xunit;

namespace QueryParserTests
{
    /// <summary>
    /// One test for each job of the library, through QueryParser.Parse and the public classes,
    /// then the rules and error paths that the jobs rest on.
    /// </summary>
    public class QueryParserTests
    {
        /// <summary>
        /// Writes a tree on one line: a term as Term.ToString, an operator as OP(child, child).
        /// </summary>
        private static string Dump(Query query)
        {
            // Terms are the leaves. Any other node prints its own ToString, such as "OR", and then
            // its children in order, so "a OR b" gives OR('*' Contains 'a', '*' Contains 'b').
            if (query.Type == Query.QueryTypes.Term)
            {
                return query.ToString();
            }

            // This relies on Query.ToString giving only the operator name, which QueryAndTerm
            // asserts.
            return query + "(" + string.Join(", ", query.Queries.Select(Dump)) + ")";
        }

        private static string Parse(string text)
        {
            // Dump reads query.Type straight away, so a null result from Parse would throw here.
            // Empty input is tested in EmptyQuery_GivesNull without Dump.
            return Dump(new QueryParser().Parse(text));
        }

        /// <summary>
        /// The search string of local midnight on the given day, as the parser writes it.
        /// </summary>
        private static string Day(int year, int month, int day)
        {
            // The date is converted to UTC before formatting. In UTC+1, local midnight on
            // 2020-01-05 gives 20200104230000000.
            return SearchString(new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Local));
        }

        private static string SearchString(DateTime dateTime)
        {
            // The result is 17 digits, from year to milliseconds, using invariant digits.
            return dateTime.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Words side by side join with AND at a lower level than OR, so "a OR b c" groups as (a OR
        /// b) AND c. "+" also means AND, and a trailing "*" stays in the term text.
        /// </summary>
        [Theory]
        [InlineData("a OR b c", "AND(OR('*' Contains 'a', '*' Contains 'b'), '*' Contains 'c')")]
        [InlineData("a + b", "AND('*' Contains 'a', '*' Contains 'b')")]
        [InlineData("a (b OR c)", "AND('*' Contains 'a', OR('*' Contains 'b', '*' Contains 'c'))")]
        [InlineData("(a OR b) (c OR d)", "AND(OR('*' Contains 'a', '*' Contains 'b'), OR('*' Contains 'c', '*' Contains 'd'))")]
        [InlineData("(a) b", "AND('*' Contains 'a', '*' Contains 'b')")]
        [InlineData("foo* bar", "AND('*' Contains 'foo*', '*' Contains 'bar')")]
        public void TermsAndBooleanStructure(string text, string expected)
        {
            Assert.Equal(expected, Parse(text));
        }

        /// <summary>
        /// Negation is not its own node: it appears as a "NOT:" prefix on the term. "-author" also
        /// expands to the createdby substitute and negates both terms under OR.
        /// </summary>
        [Theory]
        [InlineData("NOT x", "NOT: '*' Contains 'x'")]
        [InlineData("a - x", "AND('*' Contains 'a', NOT: '*' Contains 'x')")]
        [InlineData("-author:smith", "OR(NOT: 'author' Contains 'smith', NOT: 'createdby' Contains 'smith')")]
        public void Negation(string text, string expected)
        {
            Assert.Equal(expected, Parse(text));
        }

        /// <summary>
        /// Spaces may follow the colon or the operator. A quoted value becomes Equal and keeps
        /// words like NOT and "+" as text. An unclosed quote runs to the end of the input.
        /// </summary>
        [Theory]
        [InlineData("title:a", "'title' Contains 'a'")]
        [InlineData("title : = b", "'title' Equal 'b'")]
        [InlineData("count:>5", "'count' GreaterThan '5'")]
        [InlineData("count: <= 5", "'count' LessThanOrEqual '5'")]
        [InlineData("title:\"NOT a + b\"", "'title' Equal 'NOT a + b'")]
        [InlineData("x \"b c", "AND('*' Contains 'x', '*' Equal 'b c')")]
        public void FieldTerms(string text, string expected)
        {
            Assert.Equal(expected, Parse(text));
        }

        /// <summary>
        /// ".." gives inclusive bounds at both ends. Two comparisons in one value are joined by
        /// AND.
        /// </summary>
        [Theory]
        [InlineData("count:1 .. 5", "AND('count' GreaterThanOrEqual '1', 'count' LessThanOrEqual '5')")]
        [InlineData("count:>5<10", "AND('count' GreaterThan '5', 'count' LessThan '10')")]
        public void NumberRanges(string text, string expected)
        {
            Assert.Equal(expected, Parse(text));
        }

        /// <summary>
        /// Units use decimal multipliers (1.5MB is 1500000) and ignore case. A single comparison
        /// with a unit is ORed with the raw text, while the ".." form keeps only the converted
        /// numbers.
        /// </summary>
        [Theory]
        [InlineData("size:>=1.5MB<2mb", "AND(OR('size' GreaterThanOrEqual '1500000', 'size' GreaterThanOrEqual '1.5MB'), OR('size' LessThan '2000000', 'size' LessThan '2mb'))")]
        [InlineData("size:1KB..2MB", "AND('size' GreaterThanOrEqual '1000', 'size' LessThanOrEqual '2000000')")]
        public void Sizes(string text, string expected)
        {
            Assert.Equal(expected, Parse(text));
        }

        [Fact]
        public void Dates()
        {
            // A single date covers the span from that day's start up to the next day's start. It
            // is ORed with a Contains match on the text as typed.
            Assert.Equal("OR(AND('modified' GreaterThanOrEqual '" + Day(2020, 1, 5) + "', 'modified' LessThan '" + Day(2020, 1, 6) + "'), 'modified' Contains '1/5/2020')",
                Parse("modified:1/5/2020"));
            Assert.Equal("AND('modified' GreaterThanOrEqual '" + Day(2020, 1, 5) + "', 'modified' LessThan '" + Day(2020, 2, 1) + "')",
                Parse("modified:>=1/5/2020<2/1/2020"));
            // The upper end of ".." is the start of the day after 1/31, compared with
            // LessThanOrEqual.
            Assert.Equal("AND('modified' GreaterThanOrEqual '" + Day(2020, 1, 1) + "', 'modified' LessThanOrEqual '" + Day(2020, 2, 1) + "')",
                Parse("modified:1/1/2020..1/31/2020"));
            // A month and year cover the whole month, and the text match is lowercased.
            Assert.Equal("OR(AND('modified' GreaterThanOrEqual '" + Day(2020, 2, 1) + "', 'modified' LessThan '" + Day(2020, 3, 1) + "'), 'modified' Contains 'feb2020')",
                Parse("modified:Feb2020"));
            // ">" compares against the end of the day, "<" against its start.
            Assert.Equal("'modified' GreaterThan '" + Day(2020, 1, 6) + "'", Parse("modified:>1/5/2020"));
            Assert.Equal("'modified' LessThan '" + Day(2020, 1, 5) + "'", Parse("modified:<1/5/2020"));
        }

        [Fact]
        public void RelativeDates()
        {
            DateTime today = DateTime.Today;
            string start = SearchString(today.AddDays(-7));
            // The relative range ends at 23:59:59 today, not at the next midnight, and starts at
            // midnight seven days back.
            string end = SearchString(today.AddHours(23).AddMinutes(59).AddSeconds(59));

            Assert.Equal("OR(AND('modified' GreaterThanOrEqual '" + start + "', 'modified' LessThan '" + end + "'), 'modified' Contains 'past7days')",
                Parse("modified:Past7Days"));
            // ">=" uses only the start of the range and "<=" uses only its end.
            Assert.Equal("'modified' GreaterThanOrEqual '" + start + "'", Parse("modified:>=past7days"));
            Assert.Equal("'modified' LessThanOrEqual '" + end + "'", Parse("modified:<=past7days"));
        }

        [Fact]
        public void EmptyBraces()
        {
            // Empty brackets give an Equal match against an empty string.
            Assert.Equal("'tag' Equal ''", Parse("tag:[]"));
        }

        [Fact]
        public void FieldGroups()
        {
            // The field applies to the whole group that follows it, but not to the later term c.
            Assert.Equal("AND(OR('title' Contains 'a', 'title' Contains 'b'), '*' Contains 'c')", Parse("title:(a OR b) c"));
        }

        /// <summary>
        /// "author" is matched without regard to case and keeps the spelling as typed, while the
        /// added substitute is lowercase 'createdby'. Date comparisons are doubled as well.
        /// </summary>
        [Theory]
        [InlineData("AUTHOR:=smith", "OR('AUTHOR' Equal 'smith', 'createdby' Equal 'smith')")]
        [InlineData("title:smith", "'title' Contains 'smith'")]
        [InlineData("author:>=1/5/2020<2/1/2020", "AND(OR('author' GreaterThanOrEqual '{0}', 'createdby' GreaterThanOrEqual '{0}'), OR('author' LessThan '{1}', 'createdby' LessThan '{1}'))")]
        public void FieldSubstitutes(string text, string expected)
        {
            // {0} and {1} are filled with the search strings of the two days.
            Assert.Equal(string.Format(CultureInfo.InvariantCulture, expected, Day(2020, 1, 5), Day(2020, 2, 1)), Parse(text));
        }

        /// <summary>
        /// Each expected message is formatted from Resource with the token that fails, so the tests
        /// follow the resource text.
        /// </summary>
        public static TheoryData<string, string> Errors = new TheoryData<string, string>
        {
            { "AND a", string.Format(Resource.AnalyzeBooleanOperatorError, "AND") },
            { ") a", string.Format(Resource.AnalyzeRightParenthesisError, ")") },
            { "a )", string.Format(Resource.AnalyzeRPTokenError, ")") },
            { "(a) )", string.Format(Resource.AnalyzeRPTokenError, ")") },
            { "a (OR b)", string.Format(Resource.AnalyzeLPTokenBooleanOperatorError, "OR") },
            { "a ()", string.Format(Resource.AnalyzeLPTokenRightParenthesisError, ")") },
            { "a AND OR b", string.Format(Resource.AnalyzeOpTokenBooleanOperatorError, "OR") },
            { "(a AND)", string.Format(Resource.AnalyzeOpTokenRightParenthesisError, ")") },
            { "a AND (b", Resource.SyntaxError },
        };

        [Theory]
        [MemberData(nameof(Errors))]
        public void Errors_ThrowParseExceptionWithResourceMessage(string text, string message)
        {
            // Without this guard, a missing resource string would let an empty message compare
            // equal.
            Assert.False(string.IsNullOrEmpty(message));
            ParseException e = Assert.Throws<ParseException>(() => new QueryParser().Parse(text));
            Assert.Equal(message, e.Message);
        }

        [Theory]
        [InlineData("")]
        [InlineData("   ")]
        public void EmptyQuery_GivesNull(string text)
        {
            // Empty or whitespace-only input returns null instead of throwing.
            Assert.Null(new QueryParser().Parse(text));
        }

        [Fact]
        public void QueryAndTerm()
        {
            QueryParser parser = new QueryParser();
            Query query = parser.Parse("a OR b");

            // Equality and hash codes ignore the order of children, so "a OR b" equals "b OR a".
            Assert.True(query.Equals(parser.Parse("b OR a")));
            Assert.True(query.Equals((object)parser.Parse("b OR a")));
            Assert.Equal(query.GetHashCode(), parser.Parse("b OR a").GetHashCode());
            Assert.False(query.Equals(parser.Parse("a AND b")));
            Assert.False(query.Equals((object)parser.Parse("a OR c")));
            Assert.False(query.Equals(null));
            // Child sets are compared as whole groups: these two have the same leaves grouped
            // differently, so they are not equal.
            Assert.False(parser.Parse("(a AND b) OR (c AND d)").Equals(parser.Parse("(a AND c) OR (b AND d)")));

            // A leading "-" on the field becomes the negation shown by ToString.
            Term term = new Term("-author", Term.Operators.Equal, "x");
            Assert.Equal("NOT: 'author' Equal 'x'", term.ToString());
            // Term equality ignores the negation, but the field name is compared with case.
            Assert.Equal(new Term("author", Term.Operators.Equal, "x"), term);
            Assert.NotEqual(new Term("Author", Term.Operators.Equal, "x"), term);
            Assert.Equal("OR", query.ToString());
        }

        [Theory]
        [InlineData(">=", Term.Operators.GreaterThanOrEqual)]
        [InlineData("<=", Term.Operators.LessThanOrEqual)]
        [InlineData(">", Term.Operators.GreaterThan)]
        [InlineData("<", Term.Operators.LessThan)]
        [InlineData("=", Term.Operators.Equal)]
        [InlineData(":", Term.Operators.Contains)]
        public void ConvertToOperator(string text, Term.Operators expected)
        {
            // ":" on its own maps to Contains.
            Assert.Equal(expected, Term.ConvertToOperator(text));
        }

        [Fact]
        public void DateTimeUtil_GetDateTimeRange()
        {
            DateTime start;
            DateTime end;

            // The text may contain spaces. The range runs from midnight 30 days back to 23:59:59
            // today, in UTC.
            Assert.True(DateTimeUtil.GetDateTimeRange("Past 30 Days", out start, out end));
            Assert.Equal(DateTime.Today.AddDays(-30).ToUniversalTime(), start);
            Assert.Equal(DateTime.Today.Add(new TimeSpan(23, 59, 59)).ToUniversalTime(), end);

            Assert.True(DateTimeUtil.GetDateTimeRange("past48hours", out start, out end));
            // An hours unit gives an exact span, here 48 hours, with UTC kind.
            Assert.Equal(TimeSpan.FromHours(48), end - start);
            Assert.Equal(DateTimeKind.Utc, end.Kind);

            // Text that is not recognized returns false and sets start to DateTime.MinValue.
            Assert.False(DateTimeUtil.GetDateTimeRange("yesterday", out start, out end));
            Assert.Equal(DateTime.MinValue, start);

            DateTime day = new DateTime(2020, 3, 5, 13, 30, 0, DateTimeKind.Local);
            // The DateTime overload drops the time of day (13:30) and returns that day from
            // midnight to the next midnight.
            DateTimeUtil.GetDateTimeRange(day, out start, out end);
            Assert.Equal(new DateTime(2020, 3, 5, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), start);
            Assert.Equal(new DateTime(2020, 3, 6, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), end);

            DateTimeUtil.GetDateTimeRange(day, 30, out start, out end);
            // A day count moves the end forward: 30 days from 5 March ends at midnight on 4 April.
            Assert.Equal(new DateTime(2020, 4, 4, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), end);
        }
    }
}
