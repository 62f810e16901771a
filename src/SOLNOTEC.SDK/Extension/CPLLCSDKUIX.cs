/*
 * Builds the extension's UI markup as strings, one line per call, each ending in a newline and
 * indented by the given number of spaces. Callers concatenate header, pages, groups, elements and
 * footer in order themselves, and no method here checks that begin and end tags match.
 */
using System.Security;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// builds the extension's UI markup; each int is the indent of the element
    /// </summary>
    public static class CPLLCSDKUIX
    {
        private static string pad(int indent)
        {
            return new string(' ', indent);
        }

        public static string uiHeader(bool hasHome, bool hasRoom, bool hasSettings = false, bool hasTileOnly = false, bool hasPin = false)
        {
            // Each flag is written as True or False, e.g. home="False" room="True".
            return string.Format("<Extension home=\"{0}\" room=\"{1}\" settings=\"{2}\" tileOnly=\"{3}\" pin=\"{4}\">\n",
                hasHome, hasRoom, hasSettings, hasTileOnly, hasPin);
        }

        public static string uiFooter(string text)
        {
            return text + "</Extension>\n";
        }

        public static string uiPageBegin(string title, bool visible)
        {
            // Pages are always indented three spaces, and the title is XML-escaped with
            // SecurityElement.Escape, so a title of A&B becomes A&amp;B.
            return pad(3) + "<Page title=\"" + SecurityElement.Escape(title) + "\" visible=\"" + visible + "\">\n";
        }

        public static string uiPageEnd()
        {
            return pad(3) + "</Page>\n";
        }

        public static string uiControlGroupBegin(string title, int indent)
        {
            return pad(indent) + "<ControlGroup title=\"" + SecurityElement.Escape(title) + "\">\n";
        }

        public static string uiControlGroupEnd(int indent)
        {
            return pad(indent) + "</ControlGroup>\n";
        }

        public static string uiButtonGroupBegin(int indent)
        {
            return pad(indent) + "<ButtonGroup>\n";
        }

        public static string uiButtonGroupEnd(int indent)
        {
            return pad(indent) + "</ButtonGroup>\n";
        }

        /// <summary>
        /// a control bound to the property and action named key
        /// </summary>
        public static string uiElement(int indent, string type, string label, string key, string attributes = "")
        {
            // Only the label is escaped; key and attributes are inserted as given, so attributes
            // must bring its own leading space and quotes, as the controls' attributes() overrides
            // do.
            return pad(indent) + "<" + type + " label=\"" + SecurityElement.Escape(label) + "\" key=\"" + key + "\"" + attributes + " />\n";
        }
    }
}
