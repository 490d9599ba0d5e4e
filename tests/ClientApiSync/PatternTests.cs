/*
 * Checks the helpers behind backup filters: splitting a filter list, turning a wildcard into a
 * case-insensitive regex that matches path ends, whole-name matching, and byte-count formatting.
 */
using System.Text.RegularExpressions;
using MeltaLio.Common.Functions;
using Xunit;

namespace Tests.ClientApiSync
{
    public class PatternTests
    {
        /// <summary>
        /// The regex is matched anywhere in the path but must reach its end, so \Temp\* matches
        /// C:\Temp\sub\x.doc while *.tmp misses a.tmp.bak.
        /// </summary>
        static bool Excluded(string path, string wildcard)
        {
            return Regex.IsMatch(path, Pattern.WildCardToRegex(wildcard), RegexOptions.IgnoreCase);
        }

        [Fact]
        public void FilterListBecomesRegexesMatchingPathEnds()
        {
            // As the backup scan does: split the profile's filter list, one regex per entry.
            string[] filters = Pattern.PatternsSplit(@"*.TMP;\Temp\*;file?.log");
            // Splitting on semicolons also lower-cases each entry.
            Assert.Equal(new[] { "*.tmp", @"\temp\*", "file?.log" }, filters);
            Assert.True(Excluded(@"C:\Data\a.tmp", filters[0]));
            Assert.False(Excluded(@"C:\Data\a.tmp.bak", filters[0]));
            Assert.True(Excluded(@"C:\Temp\sub\x.doc", filters[1]));
            // The backslash is literal, so \temp\ does not match the start of \Temporary\.
            Assert.False(Excluded(@"C:\Temporary\x.doc", filters[1]));
            Assert.True(Excluded("file1.log", filters[2]));
            // ? stands for exactly one character, so file12.log is not matched.
            Assert.False(Excluded("file12.log", filters[2]));
        }

        [Fact]
        public void RegexCharactersInAWildcardAreLiteral()
        {
            Assert.False(Excluded("abtxt", "a.txt"));
            Assert.True(Excluded(@"C:\x (1)\a+b.txt", @"\x (1)\a+b.txt"));
        }

        [Fact]
        public void MatchComparesWholeNamesIgnoringCase()
        {
            Assert.True(Pattern.Match("REPORT.LOG", "*.log"));
            Assert.False(Pattern.Match("report.log.bak", "*.log"));
            // *.log matches any name ending in .log, even when .log also appears earlier.
            Assert.True(Pattern.Match("report.log.1.log", "*.log"));
            Assert.True(Pattern.Match("a1c", "a?c"));
        }

        [Fact]
        public void BytesToStringUsesBinaryUnitsAndCanAddTheExactCount()
        {
            // 1536 / 1024 = 1.5 KB, with the exact count added in brackets when the flag is true.
            Assert.Equal("1.5 KB (1536 bytes)", Formatting.BytesToString(1536, true));
            Assert.Equal("100 B", Formatting.BytesToString(100, false));
            Assert.Equal("5 GB", Formatting.BytesToString(5L * 1024 * 1024 * 1024, false));
        }
    }
}
