using MIRONO.Infrastructure.Diagnostics;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRONO.Infrastructure.Helpers
{
    public class RegexHelper
    {
        // Prevents a default instance of the RegexHelper class from being 
        // created.
        private RegexHelper()
        {
        }

        /// <summary>
        /// Matches an optional sign, digits and an optional decimal part, with no exponent.
        /// Example: "x=-3.5, y=+7" gives {-3.5, 7}. Returns null, not an empty array, after any
        /// failure.
        /// </summary>
        public static double[] GetAllNumbers(String input)
        {
            double[] nums = null;
            try
            {
                // Define the pattern to use for matching numbers. 
                const string pattern = @"(\+|-)?[0-9][0-9]*(\.[0-9]*)?";

                // Create a new Regex object with the specified regular expression.
                var objRegex = new Regex(pattern);
                MatchCollection mc = objRegex.Matches(input);
                nums = new double[mc.Count];
                for (int i = 0; i < mc.Count; i++)
                    nums[i] = Convert.ToDouble(mc[i].Value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Exception happened parsing the incoming string 
                ExceptionHelper.HandleException(ex);
            }
            return nums;
        }
        /// <summary>
        /// key is a regular expression pattern. Returns null after a failure such as an invalid
        /// pattern.
        /// </summary>
        public static String[] GetAllMatches(String input, String key)
        {
            String[] strs = null;
            try
            {
                // Create a new Regex object with the specified regular expression.
                var objRegex = new Regex(key);
                MatchCollection mc = objRegex.Matches(input);
                strs = new String[mc.Count];
                for (int i = 0; i < mc.Count; i++)
                    strs[i] = mc[i].Value;
            }
            catch (Exception ex)
            {
                // Exception happened parsing the incoming string 
                ExceptionHelper.HandleException(ex);
            }
            return strs;
        }
        /// <summary> 
        /// Count number of times a word appears in a string. 
        /// </summary> 
        /// <param name="searchWord">The word to search for. May contain 
        /// special regular expression characters.</param> 
        /// <param name="input">Text containing words to count.</param> 
        /// <returns>Count of the number of time a word occurs 
        /// in a string.</returns> 
        public static int CountWordsInString(string searchWord, String input)
        {
            // Each space matches one whitespace character. Other regular expression characters in
            // the word keep their special meaning.
            searchWord = searchWord.Replace(" ", "\\s");
            // Create a regular expression using the specified word. 
            var regex = new Regex(searchWord);

            // Returns number of times the regular expression is matched 
            // within the input string 
            return regex.Matches(input).Count;
        }

        /// <summary>
        /// Accepts key="quoted text" or key=word; the first match with an equal key wins. The key
        /// comparison is exact and case-sensitive, whatever IgnoreCase does to the pattern. An
        /// empty or missing value throws ArgumentException. Example: mode = "fast run" gives "fast
        /// run".
        /// </summary>
        public static string GetValueForKeyword(String input, String key)
        {
            var value = "";
            try
            {
                var objRegex = new Regex(@"(?<Keyword>\w+)\s*=\s*""(?<Value>[^""]*)|(?<Keyword>\w+)\s*=\s*(?<Value>\w*)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);
                var mc = objRegex.Matches(input);
                foreach (Match m in mc)
                    if (key == m.Groups[1].ToString() && m.Groups.Count >= 3)
                    {
                        value = m.Groups[2].ToString();
                        break;
                    }
            }
            catch (Exception ex)
            {
                // Exception happened parsing the incoming string 
                ExceptionHelper.HandleException(ex);
            }
            if (value.Length <= 0)
                throw new ArgumentException(String.Format("Key '{0}' not found.", key), key);
            return value;
        }
        /// <summary>
        /// The unnamed lookahead group takes number 1, so Keyword is group 2 and Value is group 3.
        /// The value is the rest of the argument. A key with an empty value returns "true" as a
        /// flag. Examples: port=8080 gives "8080"; verbose= gives "true".
        /// </summary>
        public static string GetCmdLineParameter(String[] args, String key)
        {
            var value = "";
            try
            {
                var objRegex = new Regex(@"(?<Keyword>\w+)\s*=\s*(?<Value>.*)((?=\W$)|\z)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);
                foreach (var s in args)
                {
                    var mc = objRegex.Matches(s);
                    foreach (Match m in mc)
                        if (key == m.Groups[2].ToString() && m.Groups.Count >= 4)
                        {
                            value = m.Groups[3].ToString();
                            if (value.Length > 0) break;
                            value = "true";
                            break;
                        }
                        else if (value.Length > 0) break;
                }
            }
            catch (Exception ex)
            {
                // Exception happened parsing the incoming string 
                ExceptionHelper.HandleException(ex);
            }
            if (value.Length <= 0)
                throw new ArgumentException(String.Format("Key '{0}' not found.", key), key);
            return value;
        }

        /// <summary>
        /// Gets a safe filename 
        /// </summary>
        /// <param name="fileName">Path and filename</param>
        /// <returns>safeified filename</returns>
        public static string GetSafeFileName(string fileName)
        {
            // Separate the file name from the path 

            string file = fileName.Substring(fileName.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
            string path = fileName.Substring(0, fileName.LastIndexOf(@"\") + 1);
            // A doubled backslash found past the start gets "_" placed between the two
            // backslashes. Example: C:\a\\b\ becomes C:\a\_\b\.
            if (path.IndexOf(@"\\") > 2) path = path.Replace(@"\\", @"\_\");

            // Replace any invalid characters in the file name 
            foreach (char item in Path.GetInvalidFileNameChars().Except(new[] { '/' }))
            {
                // '/' is kept in both the name and the path. Every other invalid character becomes
                // '_'.
                file = file.Replace(item.ToString(), "_");
            }
            // Replace any invalid characters in the path 
            foreach (char item in Path.GetInvalidPathChars().Except(new[] { '/' }))
            {
                path = path.Replace(item.ToString(), "_");
            }

            // Put the path and file name back together 
            return path + file;
        }

        public static bool IsValidEmailAddress(string sEmail)
        {
            if (string.IsNullOrEmpty(sEmail))
                return false;
            return Regex.IsMatch(sEmail, @"^[-a-zA-Z0-9][-.a-zA-Z0-9]*@[-.a-zA-Z0-9]+(\.[-.a-zA-Z0-9]+)*\.(com|edu|info|gov|int|mil|net|org|biz|name|museum|coop|aero|pro|[a-zA-Z]{2})$", RegexOptions.IgnorePatternWhitespace);
        }

        public static bool MatchesWildcard(string filename, string mask)
        {
            // Escape turns * and ? into \* and \?, which the Replace calls then target. '*'
            // matches any run of characters and '?' matches exactly one. Everything else stays
            // literal, and the whole name must match without regard to case.
            string pattern = '^' + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + '$';
            var reg = new Regex(pattern, RegexOptions.IgnoreCase);
            return reg.IsMatch(filename);
        }

    }
}
