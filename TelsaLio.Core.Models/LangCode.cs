/*
 * Turns a language code into the language's own name, ignoring case; codes that are not in the
 * table come back unchanged.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    public class LangCode
    {
        private static Dictionary<string, string> langTable = new Dictionary<string, string>() {
            {"en","English" },
            {"de","Deutsch"},
            {"es","Español" },
            {"fr","Français" },
            {"ja","日本語" },
            {"pt","Português" },
            {"zh","中文" }
        };

        public static string GetLanguage(string sel)
        {
            // ToLower throws on a null sel. Examples: "FR" gives "Français", and "it" gives "it".
            if (langTable.ContainsKey(sel.ToLower()))
                return langTable[sel.ToLower()];
            else
                return sel;
        }
    }
}
