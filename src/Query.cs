using System;
using Connect;
using System.Collections.Generic;
using System.Linq;

namespace Connect.Client.QueryParser
{
    /// <summary>
    /// Object to reprsent a parsed query expression.  This allows any expression to be evaluated in memory or used to create queries
    /// </summary>
    public sealed class Query : IEquatable<Query>
    {
        /// <summary>
        /// Types of queries
        /// </summary>
        public enum QueryTypes
        {
            NotSet = 0,
            Term = 1,
            BooleanOperator = 2
        }

        /// <summary>
        /// Types of boolean operators
        /// </summary>
        public enum BooleanOperators
        {
            None = 0,
            OR = 1,
            AND = 2
        }

        private BooleanOperators m_operator;
        private Term m_term;
        private QueryTypes m_type;

        /// <summary>
        /// Create instance for a term node
        /// </summary>
        /// <param name="term"></param>
        public Query(Term term)
        {
            this.m_term = term;
            this.m_type = QueryTypes.Term;
        }

        /// <summary>
        /// Create instance for a boolean operator node
        /// </summary>
        /// <param name="op"></param>
        public Query(BooleanOperators op)
        {
            this.m_operator = op;
            this.m_type = QueryTypes.BooleanOperator;

        }

        /// <summary>
        /// Sub query nodes, that is AND a = 4 AND (b = 3, c = 4 AND d = 5) would create two sub nodes
        /// </summary>
        public List<Query> Queries
        {
            get { return m_queries; }
        }
        /// <summary>
        /// Callers add children through this list. It starts empty, so a term node has no
        /// sub-queries unless some are added.
        /// </summary>
        private List<Query> m_queries = new List<Query>(2);

        /// <summary>
        /// Gets the Term of this query
        /// </summary>
        public Term Term
        {
            get { return m_term; }
        }

        /// <summary>
        /// Gets the BooleanOperator of this query
        /// </summary>
        public BooleanOperators Operator
        {
            get { return m_operator; }
        }

        /// <summary>
        /// Gets the type of query
        /// </summary>
        public QueryTypes Type
        {
            get { return m_type; }
        }

        public bool HasSubQueries
        {
            get { return (m_queries != null && m_queries.Count > 0); }
        }

        /// <summary>
        /// Test for equals
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Query other)
        {
            if (other == null)
                return false;


            // Sub-queries are compared node by node in any order, so (a OR b) and (b OR a) compare
            // equal.
            if (!Object.Equals(this.Term, other.Term) ||
                !this.Operator.Equals(other.Operator) ||
                !this.Type.Equals(other.Type) ||
                Queries.Count != other.Queries.Count ||
                !this.Queries.All(other.Queries.Contains) ||
                !other.Queries.All(this.Queries.Contains))
                return false;

            return true;
        }

        /// <summary>
        /// Test for equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;

            if (GetType() != obj.GetType())
                return false;

            Query other = (Query)obj;

            // This repeats the same rules as Equals(Query) and must be kept in step with it.
            // Otherwise equality results depend on the static type.
            if (!Object.Equals(this.Term, other.Term) ||
                !this.Operator.Equals(other.Operator) ||
                !this.Type.Equals(other.Type) ||
                Queries.Count != other.Queries.Count ||
                !this.Queries.All(other.Queries.Contains) ||
                !other.Queries.All(this.Queries.Contains))
                return false;

            return true;
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            int hashCode = 0;
            RecursivelyGetHashCode(this, ref hashCode);

            return hashCode;
        }

        private void RecursivelyGetHashCode(Query q, ref int hashCode)
        {
            // Node hashes are added with no weight for position, so the result does not depend on
            // child order. Integer addition wraps on overflow unless the build checks arithmetic.
            // A non-null Term also needs a non-null Value, because Term.GetHashCode calls
            // Value.ToString.
            hashCode = hashCode
                + (q.Term != null ? q.Term.GetHashCode() : 0)
                + q.Operator.GetHashCode()
                + q.Type.GetHashCode();

            if(q.HasSubQueries)
            foreach(Query subQuery in q.Queries)
                RecursivelyGetHashCode(subQuery, ref hashCode);
                
        }

        /// <summary>
        /// Get sting reprsentation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            switch (this.Type)
            {
                case QueryTypes.Term:
                    // A node built from a null Term throws here.
                    return this.Term.ToString();
                case QueryTypes.BooleanOperator:
                    return this.Operator.ToString();
                default:
                    return base.ToString();
            }
        }

    }
}
