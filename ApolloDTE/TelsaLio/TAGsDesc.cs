/*
 * XML model for tag descriptions: a TagPACKET root holds a TAGDATA list of TAG elements, each with
 * TagID and TagDesc attributes. XmlSerializer fills it from a reader or a file path.
 */
using System.IO;
using System.Xml.Serialization;

namespace TelsaLio
{
    public class TAG
    {
        [XmlAttribute("TagID")]
        public string TagID = "";
        [XmlAttribute("TagDesc")]
        public string TagDesc = "";
    }
    public class TagPACKET
    {
        [XmlArray("TAGDATA")]
        [XmlArrayItem("TAG", typeof(TAG))]
        public TAG[] TAGs;
    }
    public class TAGsDesc
    {
        public TagPACKET TAGData;
        public TAGsDesc() { }
        public TAGsDesc(TextReader t)
        {
            XmlSerializer xml = new XmlSerializer(typeof(TagPACKET));
            TAGData = (TagPACKET)xml.Deserialize(t);
        }
        /// <summary>
        /// The path is opened relative to the current working directory.
        /// </summary>
        public TAGsDesc(string file)
        {
            var str = new StreamReader(file);
            XmlSerializer xml = new XmlSerializer(typeof(TagPACKET));
            TAGData = (TagPACKET)xml.Deserialize(str);
        }
    }
}
