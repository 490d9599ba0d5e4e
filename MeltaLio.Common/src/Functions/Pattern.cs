using System;
using System.ComponentModel.Design;
using System.Text.RegularExpressions;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Function: Implements wildcard matching of file paths.
    /// </summary>
    public class Pattern
    {
        public static bool Match(string str, string filter)
        {
            return CompareWWc(filter, str, true);
        }

        /// <summary>
        /// Lowercased so results line up with the case-insensitive Match.
        /// </summary>
        public static string[] PatternsSplit(string patterns)
        {
           return patterns.ToLower().Split(new char[] { ';' });
        }

        /// <summary>
        /// Turns a wildcard pattern into a regex: '*' is any run of characters, '?' one character,
        /// everything else literal. The regex is anchored at the end only, so it matches a path
        /// that ends with the pattern, e.g. "\temp\*" matches "c:\temp\a.txt".
        /// </summary>
        public static string WildCardToRegex(string pattern)
        {
            return Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }


        /// <summary>
        /// Function to compare two strings with wildcard chars.
        /// </summary>
        /// <param name="strA">String A.</param>
        /// <param name="strB">String B.</param>
        /// <param name="ignoreCase">True to ignore case differences, false to be case-sensitive.</param>
        /// <returns>Boolean value indocating if the strings are equal.</returns>
        public static Boolean CompareWWc(string strA, string strB, Boolean ignoreCase)
        {
            if (ignoreCase)
            {
                return (CompareWWc(strA.ToLower(), strB.ToLower()));
            }
            else
            {
                return (CompareWWc(strA, strB));
            }
        } // End of CompareWWc procedure.

        /// <summary>
        /// Function to compare two strings with wildcard chars.
        /// </summary>
        /// <param name="strA">String A.</param>
        /// <param name="strB">String B.</param>
        /// <returns>Boolean value indocating if the strings are equal.</returns>
        public static Boolean CompareWWc(string strA, string strB)
        {
            Int32 a = 0;
            Int32 b = 0;
            Int32 aa;
            // '*' may match nothing, so a filter longer than the string can still match when the
            // extra length is stars.
            if (strB.Length < strA.Length)
            {
                // Matches the literal prefix before the first '*', where '?' matches any one
                // character.
                while (strA[a] != '*')
                {
                    if (b == strB.Length)
                    {
                        return false;
                    }
                    if ((strA[a] != strB[a]) && (strA[a] != '?'))
                    {
                        return false;
                    }
                    a++;
                    b++;
                }
            }
            else
            {
                while ((a != strA.Length) && (strA[a] != '*'))
                {
                    if ((strA[a] != strB[a]) && (strA[a] != '?'))
                    {
                        return (false);
                    }
                    a++;
                    b++;
                }
                // A filter with no '*' matches only when both strings have the same length.
                if (a == strA.Length)
                {
                    return (strA.Length == strB.Length);
                }
            }
            // Each pass takes the literal segment after a '*' and slides it along strB to its
            // first fit; the last segment, with no '*' after it, must fit at the end of strB.
            do
            {
                a++;
                aa = a;
                // A trailing '*' matches whatever remains.
                if (aa == strA.Length)
                {
                    return (true);
                }
                while ((a != strA.Length) && (strA[a] != '*'))
                {
                    a++;
                }
                if ((a == strA.Length) && (strB.Length - (a - aa) > b))
                {
                    b = strB.Length - (a - aa);
                }
                Boolean found = false;
                while (!found)
                {
                    // The segment cannot fit in what remains of strB, so no match exists.
                    if ((a - aa) > (strB.Length - b))
                    {
                        return (false);
                    }
                    found = true;
                    Int32 aAux = aa;
                    Int32 bAux = b;
                    for (; aAux < a; )
                    {
                        if ((strA[aAux] != strB[bAux]) && ('?' != strA[aAux]))
                        {
                            found = false;
                            break;
                        }
                        aAux++;
                        bAux++;
                    }
                    if (!found)
                    {
                        b++;
                    }
                }
                b = b + (a - aa);
            } while (a != strA.Length);
            // After the last segment the whole of strB must be used, e.g. "*.log" fails on
            // "a.log.bak".
            return (b == strB.Length);
        } // End of CompareWWc procedure.

    } // End of class. ( Match )
} // End of namespace.
