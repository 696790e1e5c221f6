/*
 * Loads UnitConfigData from an XML file and returns null instead of throwing when the path lacks a
 * .xml extension, the file does not exist, or reading or deserialization fails. The deserialized
 * object goes through the copy constructor, so each call returns a new instance.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace UnitBase.BASE.UNUIT
{
    public class UnitConfigLoader
    {
        private static readonly string fileExtension = ".xml";
        public static readonly int c_panelGridRow        = 0;
        public static readonly int c_panelGridColumn     = 1;
        public static readonly int c_panelGridColumnSpan = 3; 

        public UnitConfigLoader()
        {
        }
        //---Search right file extension
        public static bool IsFileExtension(string pathFileName)
        {
            // The comparison ignores case under the current culture, so "Config.XML" is accepted;
            // a null path throws, and ReadFile turns that into null.
            return pathFileName.EndsWith(fileExtension, StringComparison.CurrentCultureIgnoreCase);
        }

        public UnitConfigData ReadFile(string pathFileName)
        {
            UnitConfigData systemData = null;

            try
            {
                if (!IsFileExtension(pathFileName))
                {
                    return systemData;
                }

                if (File.Exists(pathFileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UnitConfigData));
                    // The reader expects UTF-8 without a byte order mark, but StreamReader still
                    // honours a BOM it finds at the start of the file.
                    using (StreamReader rd = new StreamReader(pathFileName, new UTF8Encoding(false)))
                    {
                        // Any deserialization error, including a mismatched root element, lands in
                        // the catch below and gives null.
                        systemData = new UnitConfigData(serializer.Deserialize(rd) as UnitConfigData);
                    }
                }
            }
            catch (Exception)
            {
                systemData = null;
            }

            return systemData;
        }
    }
}
