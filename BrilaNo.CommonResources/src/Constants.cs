/*
 * Supplies one shared application title string.
 */
namespace BrilaNo.CommonResources
{
    public static class Constants
    {
        /// <summary>
        /// Const: callers embed this value when compiled.
        /// </summary>
        public const string AppTitle = "Zentrova RF Meter";
    }
}
