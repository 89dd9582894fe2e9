/*
 * Holds process-wide state that Init creates: a local HSM object and EMV tag descriptions read
 * from TagDesc.xml. GetTagDesc looks up a tag by its hex ID.
 */
using DTE.HSM;
using TelsaLio;
using System;
using System.Linq;

namespace ApolloDTE
{
    static class Global
    {        
        public static TAGsDesc TagDesc;

        public static Object Hsm;
        public static bool Init()
        {
            Hsm = new LocalHSM();
            try
            {
                // The relative path is read from the current working directory. If loading fails,
                // TagDesc stays null.
                TagDesc = new TAGsDesc("TagDesc.xml");
            }
            catch { }

            
            return true;
        }
        public static string GetTagDesc(string s_hexTag)
        {
            // Stays "Unknown" when the ID is absent or TagDesc never loaded, since the null access
            // is caught.
            string retStr = "Unknown";
            try
            {
                if (TagDesc.TAGData.TAGs.Any(x => x.TagID == s_hexTag))
                {
                    retStr = TagDesc.TAGData.TAGs.Where(x => x.TagID == s_hexTag).First().TagDesc;
                }
            }
            catch { }

            return retStr;
        }

    }
}
