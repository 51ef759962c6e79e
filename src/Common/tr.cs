namespace MelnoTec.Common
{
#pragma warning disable CS8981 // The lower-case name is the one the plug-in calls.
    /// <summary>
    /// Translation of the plug-in's messages. There is no catalogue of translations, so each
    /// text stands as it is.
    /// </summary>
    public static class tr
#pragma warning restore CS8981
    {
        /// <summary>
        /// Returns the text, formatted when arguments are given.
        /// </summary>
        public static string _(string text, params object[] args)
        {
            return args?.Length > 0 ? string.Format(text, args) : text;
        }
    }
}
