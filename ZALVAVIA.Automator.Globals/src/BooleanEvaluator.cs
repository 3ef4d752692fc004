using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZALVAVIA.Automator.Globals
{
    /// <summary>
    /// Evaluates a condition made of True/False (or 1/0) with "and", "or", "not" (also written
    /// &amp;&amp;, ||, !) and parentheses; "not" binds tightest, then "and", then "or".
    /// </summary>
    public static class BooleanEvaluator
    {
        /// <summary>
        /// The trailing \S makes any other single character, such as a lone "&amp;", its own token,
        /// so it fails in the parser instead of being skipped.
        /// </summary>
        private static readonly Regex Tokens = new Regex(@"\s*(\(|\)|&&|\|\||!|[A-Za-z0-9_]+|\S)");

        /// <summary>
        /// Throws FormatException for null or empty input, unknown words, unbalanced parentheses or
        /// leftover tokens such as "true false".
        /// </summary>
        public static bool Evaluate(string expression)
        {
            var tokens = new List<string>();
            foreach (Match m in Tokens.Matches(expression ?? ""))
                tokens.Add(m.Groups[1].Value.ToLowerInvariant());
            int pos = 0;
            bool result = Or(tokens, ref pos);
            if (pos != tokens.Count)
                throw new FormatException("Invalid boolean expression: " + expression);
            return result;
        }

        private static bool Or(List<string> t, ref int pos)
        {
            bool value = And(t, ref pos);
            while (pos < t.Count && (t[pos] == "or" || t[pos] == "||"))
            {
                pos++;
                // The right operand is parsed before combining and never short-circuited, so pos
                // always moves past it.
                value = And(t, ref pos) | value;
            }
            return value;
        }

        private static bool And(List<string> t, ref int pos)
        {
            bool value = Not(t, ref pos);
            while (pos < t.Count && (t[pos] == "and" || t[pos] == "&&"))
            {
                pos++;
                value = Not(t, ref pos) & value;
            }
            return value;
        }

        private static bool Not(List<string> t, ref int pos)
        {
            if (pos >= t.Count)
                throw new FormatException("Incomplete boolean expression");
            string token = t[pos++];
            switch (token)
            {
                case "not":
                case "!":
                    // Recursion lets "not not true" work and binds "not" to one operand only.
                    return !Not(t, ref pos);
                case "(":
                    bool value = Or(t, ref pos);
                    if (pos >= t.Count || t[pos++] != ")")
                        throw new FormatException("Missing ) in boolean expression");
                    return value;
                case "true":
                case "1":
                    return true;
                case "false":
                case "0":
                    return false;
                default:
                    throw new FormatException("Not a boolean value: " + token);
            }
        }
    }
}
