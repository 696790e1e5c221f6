/*
 * Holds the tool's XML settings under a SystemSettings root: the window title, the unit DLL file
 * name and the message framing type. XmlSerializer builds an instance with the parameterless
 * constructor and then assigns each element present through the public properties. Their setters
 * replace null or empty input with a default. The copy constructor then duplicates the backing
 * fields as they are. The message type is restricted to the names in c_listMessageType.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic; 

namespace UnitBase.BASE.UNUIT
{
    [Serializable]
    [XmlRoot("SystemSettings")]
    public class UnitConfigData
    {
        protected string        _strToolTitle;
        protected string        _strUnitDllFileName;
        protected string        _strMessageType;
        /// <summary>
        /// Each name's position matches its c_typeMsg_ constant, e.g. Text_Lf sits at index 2. The
        /// constants used here are compile-time values, so declaring them further down does not
        /// matter.
        /// </summary>
        public static readonly List<string> c_listMessageType = new List<string>
        {
            c_strMsgType_TextCrLf,
            c_strMsgType_TextCr,
            c_strMsgType_TextLf,
            c_strMsgType_TextOnly,
            c_strMsgType_BinaryOnly
        };

        /// <summary>
        /// Defaults that the properties fall back to when a value is empty.
        /// </summary>
        private static readonly string  c_strDefaultTitle       = "Send Message Tool";
        private static readonly string  c_strDefaultDllFileName = "UnitTcpClient.dll";
        private static readonly string  c_strDefaultMessageType = c_strMsgType_TextCrLf;

        public const string c_strMsgType_TextCrLf = "Text_CrLf";
        public const string c_strMsgType_TextCr = "Text_Cr";
        public const string c_strMsgType_TextLf = "Text_Lf";
        public const string c_strMsgType_TextOnly = "Text_Only";
        public const string c_strMsgType_BinaryOnly = "Binary_Only";

        public const int c_typeMsg_TextCrLf = 0;
        public const int c_typeMsg_TextCr = 1;
        public const int c_typeMsg_TextLf = 2;
        public const int c_typeMsg_TextOnly = 3;
        public const int c_typeMsg_BinaryOnly = 4;

        /// <summary>
        /// Starts with all three defaults, so elements missing from the XML keep them after
        /// deserialization.
        /// </summary>
        public UnitConfigData()
        {
            try
            {
                _strToolTitle = c_strDefaultTitle;

                _strUnitDllFileName = c_strDefaultDllFileName;

                _strMessageType = c_strMsgType_TextCrLf;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Copies the fields directly, bypassing the setters' checks; a null argument throws
        /// NullReferenceException, which is rethrown.
        /// </summary>
        public UnitConfigData(UnitConfigData dataDeserialized)
        {
            try
            {
                _strToolTitle = dataDeserialized._strToolTitle;

                _strUnitDllFileName = dataDeserialized._strUnitDllFileName;

                _strMessageType = dataDeserialized._strMessageType;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [XmlElement("ToolTitle")]
        public string strToolTitle
        {
            get
            {
                // A non-empty title is returned as stored; an empty one yields the default without
                // changing the field.
                if (!string.Equals(_strToolTitle, string.Empty))
                {
                    return _strToolTitle;
                }
                else
                {
                    return c_strDefaultTitle;
                }
            }

            set
            {
                // Null or empty input resets to the default, so an empty ToolTitle element becomes
                // "Send Message Tool".
                if (!string.IsNullOrEmpty(value))
                {
                    _strToolTitle = value;
                }
                else
                {
                    _strToolTitle = c_strDefaultTitle;
                }
            }
        }

        [XmlElement("UnitDllFileName")]
        public string strUnitDllFileName
        {
            get
            {
                if (!string.Equals(_strUnitDllFileName, string.Empty))
                {
                    return _strUnitDllFileName;
                }
                else 
                {
                    return c_strDefaultDllFileName;
                }
            }

            set
            {
                // Same rule as the title: null or empty input stores the default DLL name.
                if (!string.IsNullOrEmpty(value))
                {
                    _strUnitDllFileName = value;
                }
                else
                {
                    _strUnitDllFileName = c_strDefaultDllFileName;
                }
            }
        }

        [XmlElement("MessageType")]
        public string strMessageType
        {
            get
            {
                if (!string.Equals(_strMessageType, string.Empty))
                {
                    return _strMessageType;
                }
                else
                {
                    // Unlike the other getters, this one writes the default back into the field
                    // before returning it.
                    _strMessageType = c_strDefaultMessageType;
                } 

                return _strMessageType;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Names outside the list are ignored and the previous value stays. The check
                    // is case-sensitive, so "Text_CRLF" leaves the current type, for example the
                    // Text_CrLf default, unchanged.
                    if (c_listMessageType.Contains(value))
                    {
                        _strMessageType = value;
                    }
                }
                else
                {
                    _strMessageType = c_strDefaultMessageType;
                }
            }
        }
    }
}
