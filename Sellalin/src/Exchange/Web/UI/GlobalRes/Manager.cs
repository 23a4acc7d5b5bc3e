/*
 * Exposes the print pages' localized texts as static properties. Each property looks up its name
 * through one shared ResourceManager, which uses the current UI culture's satellite resources when
 * they exist.
 */
using System.Drawing;
using System.Resources;

namespace Sellalin.Exchange.Web.UI.GlobalRes
{
    /// <summary>
    /// The print pages' texts, from Manager.resx.
    /// </summary>
    public static class Manager
    {
        /// <summary>
        /// The base name must match the embedded resource's full name, or each GetString throws
        /// MissingManifestResourceException; an unknown key returns null instead.
        /// </summary>
        private static readonly ResourceManager resources = new ResourceManager("Sellalin.Exchange.Web.UI.GlobalRes.Manager", typeof(Manager).Assembly);

        public static string ViewLabelDay { get { return resources.GetString("ViewLabelDay"); } }
        public static string ViewLabelWeek { get { return resources.GetString("ViewLabelWeek"); } }
        public static string ViewLabelWorkWeek { get { return resources.GetString("ViewLabelWorkWeek"); } }
        public static string ViewLabelMonth { get { return resources.GetString("ViewLabelMonth"); } }
        public static string ErrorText { get { return resources.GetString("ErrorText"); } }
        public static string ErrorRetrieveResource { get { return resources.GetString("ErrorRetrieveResource"); } }
        public static string ErrorInvalidParameters { get { return resources.GetString("ErrorInvalidParameters"); } }
        public static string ErrorInvalidConfiguration { get { return resources.GetString("ErrorInvalidConfiguration"); } }
        public static string ErrorServerBusy { get { return resources.GetString("ErrorServerBusy"); } }
        public static string ErrorGeneral { get { return resources.GetString("ErrorGeneral"); } }

        /// <summary>
        /// The exclamation icon of the error image. Its art is missing: a blank 32x32 placeholder.
        /// </summary>
        public static Bitmap MwFormExclaimBitmap
        {
            // Every read creates a new 32 by 32 Bitmap, which the caller owns and should dispose.
            get { return new Bitmap(32, 32); }
        }
    }
}
