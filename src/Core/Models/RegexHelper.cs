using System.Text.RegularExpressions;

namespace TalveTro.Core.Models
{
    public static class RegexHelper
    {
        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>A single '@' with a local part before it and a dotted domain after it.</summary>
        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Email.IsMatch(email);
        }
    }
}
