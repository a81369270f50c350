/*
 * Holds one path rule as two strings, a pattern and a match type, which default to empty and
 * "StartsWith".
 */
namespace WebSSOLib
{
    internal class PathRule
    {
        private string _Pattern;
        private string _MatchType;

        public PathRule()
        {
            Pattern = "";
            MatchType = "StartsWith";
        }

        public string Pattern { get => _Pattern; set => _Pattern = value; }
        public string MatchType { get => _MatchType; set => _MatchType = value; }
    }
}
