/*
 * Defines the XML-serialized settings of a TCP client unit, adding a target IP address and port
 * number to the base UnitConfigData under a SystemSettings root. It also defines a loader that
 * reads these settings from disk. ReadFile first checks the extension through
 * UnitConfigLoader.IsFileExtension. It then deserializes with DTD processing prohibited and no
 * resolver, and wraps the result in a new object through the copy constructor. A wrong extension,
 * a missing file or any read failure yields null rather than an exception.
 */
using BASE.UNUIT;
using System;
using System.Text;


using System.Xml;
using System.Xml.Serialization;

using System.IO;
using UnitBase.BASE.UNUIT;

namespace BASE.UNUIT
{
    [Serializable()]
    [XmlRoot("SystemSettings")]
    public class UnitClientConfigData : UnitConfigData
    {
        /// <summary>
        /// XmlSerializer calls the parameterless constructor, so these defaults remain when the XML
        /// has no TargetIpAddr or TargetPortNo element.
        /// </summary>
        private static readonly string c_strDefaultTargetIP = "127.0.0.1";
        private static readonly string c_strDefaultTargetPortNo = "5000";

        protected string _strTargetIpAddr;
        protected string _strTargetPortNo;

        public UnitClientConfigData() : base()
        {
            _strTargetIpAddr = c_strDefaultTargetIP;
            _strTargetPortNo = c_strDefaultTargetPortNo;
        }
        /// <summary>
        /// Copies through the property setters, so a null or empty value in the deserialized object
        /// is stored as string.Empty.
        /// </summary>
        public UnitClientConfigData(UnitClientConfigData dataDeserialized) : base(dataDeserialized)
        {
            try
            {
                strTargetIpAddr = dataDeserialized.strTargetIpAddr;
                strTargetPortNo = dataDeserialized.strTargetPortNo;
            }
            catch(Exception e)
            {
                throw e;
            }
        }
        #region 환경 설정 데이터 핸들링

        [XmlElement("TargetIpAddr")]
        public string strTargetIpAddr
        {
            get
            {
                // A stored null differs from string.Empty and is returned as is; an empty field
                // returns string.Empty.
                if (_strTargetIpAddr != string.Empty)
                {
                    return (_strTargetIpAddr);
                }
                else
                {
                    return (string.Empty);
                }
            }
            set
            {
                // Null and empty input both store string.Empty, so a set never leaves the field
                // null.
                if (!string.IsNullOrEmpty(value))
                {
                    _strTargetIpAddr = value;
                }
                else
                {
                    _strTargetIpAddr = string.Empty;
                }
            }
        }

        [XmlElement("TargetPortNo")]
        public string strTargetPortNo
        {
            get
            {
                if (_strTargetPortNo != string.Empty)
                {
                    return (_strTargetPortNo);
                }
                else
                {
                    return (string.Empty);
                }
            }
            set
            {
                // Same rule as the address setter: null or empty becomes string.Empty.
                if (!string.IsNullOrEmpty(value))
                {
                    _strTargetPortNo = value;
                }
                else
                {
                    _strTargetPortNo = string.Empty;
                }
            }
        }
        #endregion
    }

    public class UnitRemoteClientConfigLoader : UnitConfigLoader
    {
        public UnitClientConfigData ReadFile(string pathFileName)
        {
            UnitClientConfigData configData = null;
            try
            {
                // A path whose extension the base loader rejects returns null without touching the
                // file.
                if(!UnitConfigLoader.IsFileExtension(pathFileName))
                {
                    return (configData);
                }

                if(File.Exists(pathFileName))
                {
                    XmlSerializer reader = new XmlSerializer(typeof(UnitClientConfigData));
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // DTDs are refused and no external resources are resolved while reading the
                    // settings file.
                    readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    // The file is decoded as UTF-8.
                    using (var streamReader = new StreamReader(pathFileName, new UTF8Encoding(false)))
                    using (var xmlReader = XmlReader.Create(streamReader, readerSettings))
                    {
                        configData = new UnitClientConfigData(reader.Deserialize(xmlReader)
                                                                    as UnitClientConfigData);
                    }
                }
            }
            catch(Exception)
            {
                // Malformed XML or any other exception makes the method return null.
                configData = null;
            }

            return (configData);
        }
    }

}
