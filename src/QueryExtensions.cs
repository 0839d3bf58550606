/*
 * Supplies the helpers used while turning search terms into Query trees. ToMappedQuery widens one
 * leaf into an OR group over the substitute property names from the property-mapping
 * configuration, and ToSearchDateString renders a date as a sortable UTC digit string.
 * BooleanOperator, RelativeDate and Unit recognise operator words, relative-date phrases and KB/MB
 * sizes, and RelativeDate fills its lookup once, in its static constructor, from Resource strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connect.Client.QueryParser.Configuration;

namespace Connect.Client.QueryParser
{
    static class QueryExtensions
    {
        /// <summary>
        /// Only leaf queries are accepted, since the mapping is looked up by the leaf's term name.
        /// With no mapping or an empty substitute list the same instance comes back. Otherwise an
        /// OR node holds the original leaf first, then one leaf per substitute that keeps its
        /// operator, value and MustNotOccur flag, so two substitutes yield three children.
        /// </summary>
        public static Query ToMappedQuery(this Query query)
        {
            Query result = query;

            if (query.HasSubQueries) { throw new ArgumentException("query should be leaf node."); }

            PropertyMapping propMapping = PropertyMappingCfgUtil.GetPropertyMapping(query.Term.Name);
            if (propMapping != null && propMapping.SubstituteList.Count > 0)
            {
                Term term = query.Term;

                result = new Query(Query.BooleanOperators.OR);
                result.Queries.Add(query);

                foreach (string name in propMapping.SubstituteList)
                {
                    Query q = new Query(new Term(name, term.Operator, term.Value, term.MustNotOccur));
                    result.Queries.Add(q);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts to UTC first, then writes 17 digits (year, month, day, hour, minute, second,
        /// millisecond), so string order matches time order and range comparisons on these strings
        /// hold.
        /// </summary>
        public static string ToSearchDateString(this DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("yyyyMMddHHmmssfff");
        }
    }

    static class BooleanOperator
    {
        public static readonly string AND = "AND";
        public static readonly string OR = "OR";

        private static readonly List<string> s_operators =
            new List<string>()
            {
                AND, OR,
            };

        public static bool IsBooleanOperator(string value)
        {
            return s_operators.Contains(value);
        }
    }

    static class RelativeDate
    {
        public const string Past24Hours = "past24hours";
        public const string Past48Hours = "past48hours";
        public const string Past7Days = "past7days";
        public const string Past30Days = "past30days";

        /// <summary>
        /// Maps lower-cased localized display text to the fixed canonical name; Add throws in the
        /// static constructor if two resources lower-case to the same text.
        /// </summary>
        private static readonly Dictionary<string, string> s_relativeDates;

        static RelativeDate()
        {
            s_relativeDates = new Dictionary<string, string>();
            s_relativeDates.Add(Resource.Past24Hours.ToLower(), Past24Hours);
            s_relativeDates.Add(Resource.Past48Hours.ToLower(), Past48Hours);
            s_relativeDates.Add(Resource.Past7Days.ToLower(), Past7Days);
            s_relativeDates.Add(Resource.Past30Days.ToLower(), Past30Days);
        }

        public static bool IsRelativeDate(string value)
        {
            // Spaces are removed and case dropped, so "Past 7 Days" becomes "past7days" and
            // matches the canonical value even when the localized key differs.
            value = value.Replace(" ", string.Empty).ToLower();
            if (s_relativeDates.ContainsKey(value) || s_relativeDates.ContainsValue(value))
            {
                return true;
            }

            return false;
        }

        public static string ToRelativeDate(string value)
        {
            // Localized text yields its canonical name, canonical input comes back unchanged, and
            // anything else gives null.
            value = value.Replace(" ", string.Empty).ToLower();
            if (s_relativeDates.ContainsKey(value))
            {
                return s_relativeDates[value];
            }
            else if (s_relativeDates.ContainsValue(value))
            {
                return value;
            }

            return null;
        }
    }

    class Unit
    {
        public const string KB = "KB";
        public const string MB = "MB";

        /// <summary>
        /// Uses decimal multipliers, so "1.5" with KB gives 1500 and with MB gives 1500000. A
        /// number that does not parse returns null, while an unknown unit throws ParseException.
        /// </summary>
        public static string ConvertToDefaultUnit(string value, string unit)
        {
            double result = 0;
            if (!Double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return null;
            }

            switch (unit.ToUpperInvariant())
            {
                case KB:
                    result = result * 1000;
                    break;
                case MB:
                    result = result * 1000 * 1000;
                    break;
                default:
                    throw new ParseException(Resource.SyntaxError);
            }

            return result.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
