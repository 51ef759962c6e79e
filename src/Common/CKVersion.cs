using System.Text.RegularExpressions;

namespace MelnoTec.Common
{
    /// <summary>
    /// A version number read from free text, such as a driver version.
    /// </summary>
    public class CKVersion
    {
        /// <summary>
        /// Reads the version from a text.
        /// </summary>
        /// <param name="version">Text holding the version.</param>
        public CKVersion(string version)
        {
            Match match = Regex.Match(version ?? string.Empty, @"\d+");
            Major = match.Success && int.TryParse(match.Value, out int major) ? major : 0;
        }

        /// <summary>
        /// The first number in the text, 0 when there is none.
        /// </summary>
        public int Major { get; }
    }
}
