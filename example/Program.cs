/*
 * Echoes each command-line argument, parses it, and prints the resulting query tree depth-first,
 * each level two spaces deeper; a parse failure prints its message instead.
 */
using System;
using Connect.Client.QueryParser;

namespace Example
{
    /// <summary>
    /// Parses each command-line argument and prints its query tree, one node per line, children
    /// indented under their node.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (string text in args)
            {
                Console.WriteLine(text);
                try
                {
                    Print(new QueryParser().Parse(text), "  ");
                }
                catch (ParseException e)
                {
                    // Only ParseException is caught, so any other exception stops processing of
                    // the remaining arguments.
                    Console.WriteLine("  " + e.Message);
                }
            }
        }

        private static void Print(Query query, string indent)
        {
            // A null tree prints a marker instead of being walked.
            if (query == null)
            {
                Console.WriteLine(indent + "(empty query)");
                return;
            }

            Console.WriteLine(indent + query);
            foreach (Query subQuery in query.Queries)
            {
                Print(subQuery, indent + "  ");
            }
        }
    }
}
