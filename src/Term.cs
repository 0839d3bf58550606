using System;
using Connect;
using System.Collections.Generic;
using System.Globalization;

namespace Connect.Client.QueryParser
{
    /// <summary>
    /// Class reprsenting a query term.
    /// </summary>
    public sealed class Term
    {
        /// <summary>
        /// Option operators available for term object
        /// </summary>
        public enum Operators
        {
            Contains = 0,
            Equal = 1,
            GreaterThan = 2,
            GreaterThanOrEqual = 3,
            LessThan = 4,
            LessThanOrEqual = 5
        }

        /// <summary>
        /// Create instance of term object
        /// </summary>
        /// <param name="name"></param>
        /// <param name="op"></param>
        /// <param name="value"></param>
        public Term(string name, Operators op, string value)
            : this(name, op, value, false)
        {
        }

        /// <summary>
        /// Create instance of term object.
        /// </summary>
        /// <param name="name">Name of the term</param>
        /// <param name="op">Operator</param>
        /// <param name="value">Term's value</param>
        /// <param name="mustNotOccur">Term must not occur</param>
        public Term(string name, Operators op, string value, bool mustNotOccur)
        {
            this.Name = name;
            this.Operator = op;
            this.Value = value;
            this.MustNotOccur = mustNotOccur;

            // Runs after every field is set, so a leading "-" on the name overrides a false
            // mustNotOccur. Only one dash is removed. A null name throws here.
            this.HandleNotOperator();
        }

        /// <summary>
        /// Name of the term, such as "modifiedby".  The prefix "-" removed
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Value of the term, such as "some most of the time string"
        /// </summary>
        public String Value { get; set; }

        /// <summary>
        /// The operator, such as >=, <=, >, <, =.
        /// The default: = or :
        /// </summary>
        public Operators Operator { get; set; }

        /// <summary>
        /// Handle the NOT prefix, such as -a = b
        /// </summary>
        private void HandleNotOperator()
        {
            // NOT operator to ignore a term in the search
            if (Name.StartsWith("-", StringComparison.Ordinal))
            {
                Name = Name.Remove(0, 1);
                    MustNotOccur = true;
            }
        }

        public bool MustNotOccur { get; set; }

        /// <summary>
        /// Any string not listed, including ":" and null, maps to Contains.
        /// </summary>
        public static Operators ConvertToOperator(string value)
        {
            Operators op = Operators.Contains;

            switch (value)
            {
                case ">=":
                    op = Operators.GreaterThanOrEqual;
                    break;
                case "<=":
                    op = Operators.LessThanOrEqual;
                    break;
                case ">":
                    op = Operators.GreaterThan;
                    break;
                case "<":
                    op = Operators.LessThan;
                    break;
                case "=":
                    op = Operators.Equal;
                    break;

            }

            return op;
        }

        /// <summary>
        /// Test for equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (GetType() != obj.GetType())
                return false;

            Term other = (Term)obj;

            // MustNotOccur is not compared, so "-a = b" equals "a = b". The name comparison is
            // ordinal and case-sensitive.
            if (!this.Name.Equals(other.Name) ||
                !Object.Equals(this.Value, other.Value) ||
                !this.Operator.Equals(other.Operator))
                return false;

            return true;
        }

        /// <summary>
        /// Gets the hash code of object
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Name, operator number and value are joined into one string, so different splits can
            // collide. For example, name "a1" with value "x" and name "a" with value "1x" give the
            // same text when the operators match. A null Value throws.
            return (Name + Operator.GetHashCode().ToString(CultureInfo.InvariantCulture) + Value.ToString()).GetHashCode();
        }

        /// <summary>
        /// Get string reprsentation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example output is "NOT: author' Equal 'x'" when the name is "author" and
            // MustNotOccur is set. The operator is printed by its enum name, not its symbol.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}'{1}' {2} '{3}'",
                MustNotOccur ? "NOT: " : string.Empty,
                Name,
                Operator.ToString(),
                Value.ToString()
                );
        }
    }
}
