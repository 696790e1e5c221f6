/*
 * Loads and saves the tool's settings as XML and models them together with a compact binary form.
 * SystemSettingController resolves file paths against the working directory or the executable's
 * directory and runs XmlSerializer over SystemSettings; a loaded object is rebuilt through the
 * SystemSettings copy constructor and records the path it came from. SystemSettings holds
 * connection values, the button grid size, button messages, event rules and schedule patterns, and
 * looks up the rule matching a connection, click, timer or received message. Each data class also
 * has Read and Write for a binary stream that stores no item counts, so a reader must already hold
 * lists of the writer's lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Xml.Serialization;
using System.Text;

namespace SendMessageTool
{
	/// <summary>
	/// Holds no instance state: its methods resolve paths and move SystemSettings between disk and
	/// memory, and the two virtual target-name methods let a subclass change how a target path maps
	/// to a name.
	/// </summary>
	public class SystemSettingController
	{
        /// <summary>設定ファイルの名前</summary>
        private static readonly string c_strDefaultFileName = "SystemSetting.xml";
        /// <summary>ターゲット拡張子</summary>
        private static readonly string fileExtension = ".xml";

        #region ユーザ関数（共通）
        /// <summary>
        /// フォルダ名を取得する
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>取得できたフォルダ名</returns>
        static public string GetDirectoryName(string strFileNameWithPath)   { return Path.GetDirectoryName(strFileNameWithPath); }
        /// <summary>
        /// ファイルの拡張子を取得する
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>取得できたファイルの拡張子</returns>
        static public string GetExtension(string strFileNameWithPath)       { return Path.GetExtension(strFileNameWithPath); }
        /// <summary>
        /// ファイル名を取得する
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>取得できたファイル名</returns>
        static public string GetFileName(string strFileNameWithPath)        { return Path.GetFileName(strFileNameWithPath); }
        /// <summary>
        /// 拡張子を含まないファイル名を取得する
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>取得できた拡張子を含まないファイル名</returns>
        static public string GetFileNameWithoutExtension(string strFileNameWithPath) { return Path.GetFileNameWithoutExtension(strFileNameWithPath); }
        /// <summary>
        /// ターゲットファイルの拡張子をチェック
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>true:ターゲット拡張子、false:ターゲット拡張子以外</returns>
        static public bool IsFileExtension(string strFileNameWithPath)
        {
            // Case is ignored under the current culture, so "Setting.XML" passes while
            // "Setting.xml.bak" does not.
            return strFileNameWithPath.EndsWith(fileExtension, StringComparison.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// ファイルを含むパス(劇台文字を含む)を取得する
        /// </summary>
        /// <param name="strFileNameWithPath">ファイルを含むパス</param>
        /// <returns>取得できたファイルを含むパス(劇台文字を含む)</returns>
        static public string GetPathRoot(string strFileNameWithPath)        { return Path.GetPathRoot(strFileNameWithPath); }
        /// <summary>
        /// デフォルトファイル名を取得する
        /// </summary>
        /// <returns>取得できたデフォルトファイル名</returns>
        static public string GetDefaultFileName()                           { return c_strDefaultFileName; }
        /// <summary>
        /// デフォルトファイルのパスを取得する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>取得できたデフォルトファイルのパス</returns>
        public static string GetDefaultFilePath(string fileName)
        {
            // Directory of the running assembly's file, so the result does not depend on the
            // working directory; the name is appended after a backslash rather than through
            // Path.Combine.
            var directory = GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return (directory + "\\" + fileName);
        }
        /// <summary>
        /// 作業ファイルのファイルパスを取得する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>取得できた作業ファイルのパス</returns>
        static public string GetCurrentFilePath(string fileName)
        {
            // Unlike GetDefaultFilePath, this follows the process working directory, which can
            // change while the program runs.
            return System.Environment.CurrentDirectory + "\\" + fileName;
        }
        /// <summary>
        /// ユニットDLLのファイルパスを取得する
        /// </summary>
        /// <param name="dllFileName">DLLファイル名（実行ファイルフォルダ内にあることが前提）</param>
        /// <returns>取得できたDLLファイル名/失敗時は"string.Empty"を返却</returns>
        static public string GetDllFilePath(string dllFileName)
        {
            string fileNameWithPath = string.Empty;
            // An empty name returns empty without probing the disk.
            if (dllFileName == string.Empty) { return fileNameWithPath; }
            try
            {
                var path = GetDefaultFilePath(dllFileName);
                // A path is returned only if the file exists in the executable's directory;
                // otherwise, or on any exception, the result stays empty.
                if (System.IO.File.Exists(path))
                {
                    fileNameWithPath = path;
                }
            }
            catch (Exception)
            {
                fileNameWithPath = string.Empty;
            }
            return fileNameWithPath;
        }
		#endregion
		#region ユーザ関数（virtual）
		/// <summary>
		/// ファイルを含むパス(劇台文字を含む)からファイル名を取得する(virtual)
		/// </summary>
		/// <param name="strFileNameWithPath">ファイルを含むパス</param>
		/// <returns>取得できたファイル名</returns>
		public virtual string GetTargetFileName(string strFileNameWithPath) { return GetFileName(strFileNameWithPath); }
		/// <summary>
		/// ファイルを含むパス(劇台文字を含む)を取得する(virtual)
		/// </summary>
		/// <param name="strFileNameWithPath">ファイルを含むパス</param>
		/// <returns>取得できたファイルを含むパス(劇台文字を含む)</returns>
		public virtual string GetTargetFilePath(string strFileNameWithPath) { return strFileNameWithPath; }
		#endregion
		#region ユーザ関数（ファイル入力出力）
		/// <summary>
		/// 設定ファイルを読み込む
		/// </summary>
		/// <param name="nameSettingFile">設定ファイル名</param>
		/// <returns>設定データ（読み込み失敗の場合は"null"が返却される</returns>
		public SystemSettings ReadSettingFile(string nameSettingFile)
		{
			SystemSettings objSettingData = null;
			// A null or empty name falls back to the default file name.
			if (string.IsNullOrEmpty(nameSettingFile))
			{
				nameSettingFile = c_strDefaultFileName;
			}
			// The working directory is tried first: with no name given,
			// CurrentDirectory\SystemSetting.xml is read, and only if that yields null is the file
			// of the same name beside the executable read.
			string dirNameSettingFile = GetCurrentFilePath(nameSettingFile);
			objSettingData = ReadFile(dirNameSettingFile);
			if(objSettingData == null)
			{ // 通常の設定ファイルの読み込みに失敗した場合は、デフォルト設定ファイル名で読み込みを試す
				// dirNameSettingFile is overwritten here so the path recorded below is the second
				// location.
				dirNameSettingFile = GetDefaultFilePath(nameSettingFile);
				objSettingData = ReadFile(dirNameSettingFile);
			}

			if (objSettingData != null)
			{ // 読み込んだファイルのパスを保存しておく
				// The path that actually produced the data is stored on the result; if neither
				// read worked, null is returned and nothing is recorded.
				objSettingData._pathSettingFileName = dirNameSettingFile;
			}

			return objSettingData;
		}
		/// <summary>
		/// 指定したファイルから設定データを読み込む
		/// </summary>
		/// <param name="strFileNameWithPath">ファイル名（フルパス）の入っている文字列</param>
		/// <returns>取得したデータ、読み込み失敗の場合は"null"が返却される</returns>
		public SystemSettings ReadFile(string strFileNameWithPath)
		{
			SystemSettings bxSettingData = null;
			try
			{
				// A name not ending in .xml returns null without touching the disk, and a missing
				// file also returns null.
				if(IsFileExtension(strFileNameWithPath) == false) { return bxSettingData; }
				if (System.IO.File.Exists(strFileNameWithPath))
				{
					System.Xml.Serialization.XmlSerializer xs2 = new System.Xml.Serialization.XmlSerializer(typeof(SystemSettings));
					using (StreamReader sr = new StreamReader(strFileNameWithPath, new UTF8Encoding(false)))
					{
						// The deserialized object goes through the copy constructor, so the caller
						// gets fresh outer lists whose elements are still the deserialized
						// objects.
						bxSettingData = new SystemSettings(xs2.Deserialize(sr) as SystemSettings);
					}
				}
			}
			catch (System.Exception)
			{
				// Any failure in opening, parsing or copying the data becomes a null result.
				bxSettingData = null;
			}
			return bxSettingData;
		}
		/// <summary>
		/// 指定したファイルに設定データを書き込む
		/// </summary>
		/// <param name="strFileNamePath">設定ファイル名（フルパス）の入っている文字列</param>
		/// <param name="bxSettingData">書き込むデータ</param>
		/// <returns>正常終了"true"、失敗は"false"が返却される</returns>
		public bool WriteFile(string strFileNamePath, SystemSettings bxSettingData)
		{
			try
			{
				// The serializer writes each public property under the name its Xml attribute
				// gives, such as ToolTitle or CtrlButtonList; the public field
				// _pathSettingFileName is written too, under its own name.
				System.Xml.Serialization.XmlSerializer xs = new XmlSerializer(typeof(SystemSettings));
				System.Xml.Serialization.XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
				// Mapping an empty prefix to an empty namespace keeps XmlSerializer from adding
				// the xsi and xsd declarations to the root element.
				ns.Add("", "");
				// The file is overwritten, not appended, and written as UTF-8 without a byte-order
				// mark.
				using (StreamWriter sw = new StreamWriter(strFileNamePath, false, new UTF8Encoding(false)))
				{
					xs.Serialize(sw, bxSettingData, ns); // DataはSerializeするデータの入ったオブジェクト。
				}
				return true;
			}
			catch (System.Exception)
			{
				// Any exception, such as a missing directory or denied access, makes the method
				// return false.
				return false;
			}
		}
        #endregion
	}
    /// <summary>
    /// system setting data
    /// </summary>
    [Serializable()]
    [XmlRootAttribute("SystemSettings")]
    public class SystemSettings
    {
        /// <summary>Initialize Value : title</summary>
        private static readonly string c_strDefaultTitle = "Send Message Tool";
        /// <summary>Initialize Value : unit dll file name (tcp client)</summary>
        private static readonly string c_strDefaultDllFileName = "UnitTcpClient.dll";
        /// <summary>Initialize Value : message type</summary>
        private static readonly string c_strDefaultMessageType = "Text_CrLf";
        /// <summary>Initialize Value : ip address</summary>
        private static readonly string c_strDefaultTargetIP = "192.168.14.1";
        /// <summary>Initialize Value : port number</summary>
        private static readonly string c_strDefaultTargetPortNo = "5000";
        /// <summary>Title display on Tool</summary>
        protected string _strToolTitle;
        /// <summary>Unit DLL File Name</summary>
        protected string _strUnitDllFileName;
        /// <summary>Message Type</summary>
        protected string _strMessageType;
        /// <summary>Target IP Address</summary>
        protected string _strTargetIpAddr;
        /// <summary>Target Port No</summary>
        protected string _strTargetPortNo;
        /// <summary>User Name for BonTun</summary>
        protected string _strUserName;
        /// <summary>User Password for bonTun</summary>
        protected string _strUserPassword;
		/// <summary>Setting File Path</summary>
		public string _pathSettingFileName;

		#region Public #コンストラクタ・デストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public SystemSettings()
		{
			try
			{
                // Every member starts at a default, so when XmlSerializer builds the object
                // through this constructor, any element missing from the file keeps its default
                // value.
                _pathSettingFileName = string.Empty;
                _strToolTitle = c_strDefaultTitle;
                _strUnitDllFileName = c_strDefaultDllFileName;
                _strMessageType = c_strDefaultMessageType;
                _strTargetIpAddr = c_strDefaultTargetIP;
                _strTargetPortNo = c_strDefaultTargetPortNo;
                _strUserName = string.Empty;
                _strUserPassword = string.Empty;
                infoCtrlButtonAreaSize = new CtrlButtonAreaSize();
                listSendMsgButton = new List<SendMsgSettingData>();
                listEvent = new List<CtrlEventData>();
                listScheduleEvent = new List<ScheduleEventList>();
            }
			catch (System.Exception e)
			{
				throw e;
			}
		}
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="dataDeserialized">Deserializeしたデータ</param>
		public SystemSettings(SystemSettings dataDeserialized)
		{
			try
			{
				// The path is reset here; ReadSettingFile fills it after the copy.
				_pathSettingFileName = string.Empty;
				// Title, DLL name and message type are copied straight into the fields, skipping
				// the setters' checks, while address and port go through their properties.
				_strToolTitle = dataDeserialized._strToolTitle;
				_strUnitDllFileName = dataDeserialized._strUnitDllFileName;
				_strMessageType = dataDeserialized._strMessageType;
				strTargetIpAddr = dataDeserialized.strTargetIpAddr;
				strTargetPortNo = dataDeserialized.strTargetPortNo;
				_strUserName = dataDeserialized.strUserName;
				_strUserPassword = dataDeserialized.strUserPassword;
				// The grid size is duplicated, not shared with the source.
				infoCtrlButtonAreaSize = new CtrlButtonAreaSize(dataDeserialized.infoCtrlButtonAreaSize);
				//
				listSendMsgButton = new List<SendMsgSettingData>();
				// Entries are added by reference, so the new list is separate but its elements are
				// the source's objects.
				for(int index = 0; index < dataDeserialized.listSendMsgButton.Count; index++)
				{
					if(dataDeserialized.listSendMsgButton.Count > index)
					{
						listSendMsgButton.Add(dataDeserialized.listSendMsgButton[index]);
					}
					else
					{
						listSendMsgButton.Add(new SendMsgSettingData(index));
					}
				}
				//
				listEvent = new List<CtrlEventData>();
				// Event rules are copied into a new list the same way, element by element.
				for (int index = 0; index < dataDeserialized.listEvent.Count; index++)
				{
					if (dataDeserialized.listEvent.Count > index)
					{
						listEvent.Add(dataDeserialized.listEvent[index]);
					}
					else
					{
						listEvent.Add(new CtrlEventData());
					}
				}

				// The schedule list is a new List holding the source's pattern objects.
				listScheduleEvent = new List<ScheduleEventList>(dataDeserialized.listScheduleEvent);
			}
			catch (System.Exception e)
			{
				throw e;
			}
		}

		#endregion

        #region Publicプロパティ
        [System.Xml.Serialization.XmlElement("ToolTitle")]
        /// <summary>Title display on Tool</summary>
        public string strToolTitle {
            get {
                // Only an exactly empty field falls back to the default title; the setter already
                // maps null and empty to it.
                if (_strToolTitle == string.Empty)
                {
                    return c_strDefaultTitle;
                }
                return _strToolTitle;
            }
            set {
                if(string.IsNullOrEmpty(value) == false)
                {
                    _strToolTitle = value;
                }
                else
                {
                    _strToolTitle = c_strDefaultTitle;
                }
            }
        }
        [System.Xml.Serialization.XmlElement("UnitDllFileName")]
        /// <summary>Unit DLL File Name</summary>
        public string strUnitDllFileName {
            get {
                // Same fallback as the title: an empty field reads as the default DLL file name.
                if(_strUnitDllFileName == string.Empty)
                {
                    return c_strDefaultDllFileName;
                }
                return _strUnitDllFileName;
            }
            set {
                if (string.IsNullOrEmpty(value) == false)
                {
                    _strUnitDllFileName = value;
                }
                else
                {
                    _strUnitDllFileName = c_strDefaultDllFileName;
                }
            }
        }
        [System.Xml.Serialization.XmlElement("MessageType")]
        /// <summary>Message Type</summary>
        public string strMessageType {
			get
			{
				// Unlike the other getters, this one writes the default back into the field before
				// returning it.
				if(_strMessageType == string.Empty)
				{
					return (_strMessageType = c_strDefaultMessageType);
				}
				return _strMessageType;
			}
			set
			{
				if (string.IsNullOrEmpty(value) == false)
				{
					// A non-empty value is kept only if it appears in the unit configuration's
					// message type list; any other value is ignored and the previous type stays,
					// so an XML file naming an unknown type leaves the constructor's default in
					// place.
					if (UnitBase.BASE.UNUIT.UnitConfigData.c_listMessageType.Contains(value))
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
        [System.Xml.Serialization.XmlElement("TargetIpAddr")]
        /// <summary>Target IP Address</summary>
        public string strTargetIpAddr {
            get {
                // Empty reads as empty, with no default; the default address is set only by the
                // parameterless constructor.
                if (_strTargetIpAddr == string.Empty)
                {
                    return string.Empty;
                }
                return _strTargetIpAddr;
            }
            set {
                // Null and empty both store as empty.
                if (string.IsNullOrEmpty(value) == false)
                {
                    _strTargetIpAddr = value;
                }
                else
                {
                    _strTargetIpAddr = string.Empty;
                }
            }
        }
        [System.Xml.Serialization.XmlElement("TargetPortNo")]
        /// <summary>Target Port No</summary>
        public string strTargetPortNo {
            get {
                // As for the address, an empty port reads as empty; its default comes only from
                // the parameterless constructor.
                if (_strTargetPortNo == string.Empty)
                {
                    return string.Empty;
                }
                return _strTargetPortNo;
            }
            set {
                if (string.IsNullOrEmpty(value) == false)
                {
                    _strTargetPortNo = value;
                }
                else
                {
                    _strTargetPortNo = string.Empty;
                }
            }
        }
        [System.Xml.Serialization.XmlElement("UserName")]
        /// <summary>User Name for BonTun</summary>
        public string strUserName {
            get {
                // User name and password follow the same empty-for-null rule and are serialized as
                // ordinary elements of the settings file.
                if (_strUserName == string.Empty)
                {
                    return string.Empty;
                }
                return _strUserName;
            }
            set {
                if (string.IsNullOrEmpty(value) == false)
                {
                    _strUserName = value;
                }
                else
                {
                    _strUserName = string.Empty;
                }
            }
        }
        /// <summary>User Password for bonTun</summary>
        [System.Xml.Serialization.XmlElement("UserPassword")]
        public string strUserPassword {
            get {
                if (_strUserPassword == string.Empty)
                {
                    return string.Empty;
                }
                return _strUserPassword;
            }
            set {
                if (string.IsNullOrEmpty(value) == false)
                {
                    _strUserPassword = value;
                }
                else
                {
                    _strUserPassword = string.Empty;
                }
            }
        }
        /// <summary>Button Area Size Information</summary>
        [System.Xml.Serialization.XmlElement("CtrlButtonAreaSize")]
        public CtrlButtonAreaSize infoCtrlButtonAreaSize { get; set; }
        /// <summary>Button Information</summary>
        [System.Xml.Serialization.XmlArray("CtrlButtonList")]
        [System.Xml.Serialization.XmlArrayItem("CtrlButtonData")]
        public List<SendMsgSettingData> listSendMsgButton { get; set; }
        /// <summary>Control List</summary>
        [System.Xml.Serialization.XmlArray("EventList")]
        [System.Xml.Serialization.XmlArrayItem("CtrlEvent")]
        public List<CtrlEventData> listEvent { get; set; }
        /// <summary>Schedule List</summary>
        [System.Xml.Serialization.XmlArray("ScheduleEventList")]
        [System.Xml.Serialization.XmlArrayItem("ScheduleEvent")]
        public List<ScheduleEventList> listScheduleEvent { get; set; }
        #endregion
        #region Publicメソッド
		/// <summary>
		/// 指定したストリームデータから設定データを読み込む
		/// </summary>
		/// <param name="ms">ストリームデータ</param>
		public void Read(Stream ms)
		{
			// Fields come back in the order Write emits them: address, port, grid size, then each
			// button, event rule and schedule pattern. Only existing list entries are filled, so
			// the lists must already have the writer's lengths.
			BinaryReader br = new BinaryReader(ms);
			strTargetIpAddr = br.ReadString();
			strTargetPortNo = br.ReadString();
			// Each nested Read makes its own BinaryReader over the same stream; none is disposed,
			// so the stream stays open and reading carries on from the current position.
			infoCtrlButtonAreaSize.Read(ms);
			foreach(var sendMsg in listSendMsgButton)
			{
				sendMsg.Read(ms);
			}
			foreach(var eventl in listEvent)
			{
				eventl.Read(ms);
			}
            foreach (var scheduleEvent in listScheduleEvent)
            {
                scheduleEvent.Read(ms);
            }
        }
        /// <summary>
        /// 指定したストリームに設定データを書き込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Write(Stream ms)
		{
			BinaryWriter bw = new BinaryWriter(ms);
			// Seeking by zero from the current position leaves it unchanged, so the data is
			// written where the stream already stands.
			bw.Seek(0, SeekOrigin.Current);
			// Strings carry a length prefix, which ReadString expects on the other side.
			bw.Write(strTargetIpAddr);
			bw.Write(strTargetPortNo);
			// Layout so far: address, port, then two 32-bit sizes; button, event and schedule data
			// follow with no counts before the lists.
			infoCtrlButtonAreaSize.Write(ms);
			foreach (var sendMsg in listSendMsgButton)
			{
				sendMsg.Write(ms);
			}
			foreach (var eventl in listEvent)
			{
				eventl.Write(ms);
			}
            foreach (var scheduleEvent in listScheduleEvent)
            {
                scheduleEvent.Write(ms);
            }
        }
        /// <summary>
        /// Oniiモジュールに設定データを送信する
        /// </summary>
        /// <returns>設定データの入ったバイナリデータ</returns>
        public byte[] GetSettingData()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// The whole settings block is written into a fresh memory stream and returned as
				// one array.
				Write(ms);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Oniiモジュールから受け取った設定データをセットする
		/// </summary>
		/// <param name="arySettingData">バイナリデータ</param>
		/// <returns>true:成功、false:失敗</returns>
		public bool SetSettingData(byte[] arySettingData)
		{
			bool bRet = false;
			try
			{
				using (MemoryStream ms = new MemoryStream(arySettingData))
				{
					// Reading past the end of the array, for example when a list here is longer
					// than the sender's, ends in the catch and false; values read before that
					// point stay applied.
					Read(ms);
					bRet = true;
				}
			}
			catch (System.Exception)
			{
				bRet = false;
			}
			return bRet;
		}
		#endregion
		#region ユーザ関数
		/// <summary>
		/// 指定したイベントのデータを返す
		/// </summary>
		/// <param name="eventName">イベント名</param>
		/// <param name="id">ボタンイベントID等（不要な場合は-1を指定する）</param>
		/// <returns>指定したイベントのデータ</returns>
		private CtrlEventData GetCtrlEventData(string eventName, int id)
		{
			CtrlEventData retData = null;
			// A null or empty event name returns null.
			if (string.IsNullOrEmpty(eventName)) { return retData; }
			foreach (var data in listEvent)
			{
				// The first rule in list order whose type and ID both match wins, so later
				// duplicates are never returned.
				if (data.IsEventType(eventName, id))
				{
					retData = data;
					break;
				}
			}
			return retData;
		}
		/// <summary>
		/// 受信イベントのデータを返す
		/// </summary>
		/// <param name="message">受信データ</param>
		/// <returns>指定したイベントのデータ</returns>
		private CtrlEventData GetOnReceivedEventData(byte[] message)
		{
			CtrlEventData retData = null;
			// A null message returns null at once.
			if (message == null) { return retData; }
			// The received bytes are decoded as ASCII, each byte above 127 becoming '?', before
			// comparing.
			string eventName = Encoding.ASCII.GetString(message);
			foreach (var data in listEvent)
			{
				if (data.IsEventType(CtrlEventData.c_strCtrlEventOnReceived))
				{
					// The stored pattern is upper-cased when the message type is binary-only; a
					// rule whose pattern is empty matches every message, since every string starts
					// with the empty string.
					var messageText = data.GetMessageText(strMessageType);
					// With pattern "STAT", a received "STATUS=1" matches but "GET STAT" does not;
					// the first matching rule in list order is returned.
					if (eventName.StartsWith(messageText))
					{
						retData = data;
						break;
					}
				}
			}
			return retData;
		}
		/// <summary>
		/// OnConnectedイベントの情報を取得する
		/// </summary>
		/// <returns>指定したイベントのデータ/取得できない場合は"null"を返却する</returns>
		public CtrlEventData GetOnConnectedEvent()
		{
			// The connect rule is looked up with ID -1, the default nID, so only a rule whose ID
			// is -1 is found.
			return GetCtrlEventData(CtrlEventData.c_strCtrlEventOnConnected, -1);
		}
		/// <summary>
		/// OnClickedイベントの情報を取得する
		/// </summary>
		/// <returns>指定したイベントのデータ/取得できない場合は"null"を返却する</returns>
		public CtrlEventData GetOnClickedEvent(int id)
		{
			// id is compared with each rule's nID, not with nCtrlButtonNo.
			return GetCtrlEventData(CtrlEventData.c_strCtrlEventOnClicked, id);
		}
		/// <summary>
		/// OnTimerイベントの情報を取得する
		/// </summary>
		/// <returns>指定したイベントのデータ/取得できない場合は"null"を返却する</returns>
		public CtrlEventData GetOnTimerEvent(int id)
		{
			// The number passed in is likewise compared with nID, not with nCtrlTimerNo.
			return GetCtrlEventData(CtrlEventData.c_strCtrlEventOnTimer, id);
		}
		/// <summary>
		/// OnReceivedEventイベントの情報を取得する
		/// </summary>
		/// <param name="message">受信データ（string型としてCastされる）</param>
		/// <returns>指定したイベントのデータ/取得できない場合は"null"を返却する</returns>
		public CtrlEventData GetOnReceivedEvent(byte[] message)
		{
			return GetOnReceivedEventData(message);
		}
        /// <summary>
        /// スケジュールイベントの有無を取得する
        /// </summary>
        /// <returns></returns>
        public bool IsScheduleEvent()
        {
            bool bRet = false;
            // True as soon as any pattern holds at least one event; no patterns, or only empty
            // ones, give false.
            if(listScheduleEvent.Count > 0)
            {
                foreach(var ret in listScheduleEvent)
                {
                    if(ret.ScheduleEventCount > 0) { bRet = true;break; }
                }
            }
            return bRet;
        }
        /// <summary>
        /// スケジュールイベントの情報を取得する
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public ScheduleEventData GetScheduleEvent( int pattern, int index)
        {
            ScheduleEventData ret = null;
            // pattern is a position in the schedule list and is range checked; index is then
            // matched against each event's nIndex, not its position, so an index no event carries
            // also yields null.
            if(pattern < 0 || pattern >= listScheduleEvent.Count) { return ret; }
            return listScheduleEvent[pattern].GetCtrlEventData(index);
        }
        #endregion
    }
    /// <summary>
    /// Button Area Size Information
    /// </summary>
    [Serializable()]
    public class CtrlButtonAreaSize
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CtrlButtonAreaSize()
        {
            // A new grid size is one row by one column.
            nRowSize = 1;
            nColumnSize = 1;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataDeserialized">Deserialized Data</param>
        public CtrlButtonAreaSize(CtrlButtonAreaSize dataDeserialized)
        {
            // Copies both sizes into an independent object.
            nRowSize = dataDeserialized.nRowSize;
            nColumnSize = dataDeserialized.nColumnSize;
        }

        #region Property
        /// <summary>Count of Row</summary>
        [System.Xml.Serialization.XmlElement("RowSize")]
        public int nRowSize { get; set; }
        /// <summary>Count of Column</summary>
        [System.Xml.Serialization.XmlElement("ColumnSize")]
        public int nColumnSize { get; set; }
        #endregion
        #region Publicメソッド
        /// <summary>
        /// 指定したストリームに設定データを読み込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Read(Stream ms)
        {
            BinaryReader br = new BinaryReader(ms);
            // Each size is read as the four-byte integer Write wrote.
            nRowSize = br.ReadInt32();
            nColumnSize = br.ReadInt32();
        }

        /// <summary>
        /// 指定したストリームに設定データを書き込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Write(Stream ms)
        {
            BinaryWriter bw = new BinaryWriter(ms);
            // Row then column, each as a four-byte little-endian integer.
            bw.Write(nRowSize);
            bw.Write(nColumnSize);
        }

        #endregion

    }
    /// <summary>
    /// Message Setting Data
    /// </summary>
    [Serializable()]
    public class SendMsgSettingData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SendMsgSettingData()
        {
            // Starts with index 0, an empty title and no messages.
            nIndex = 0;
            strButtonTitle = "";
            listSendMessage = new List<string>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nIndex">Button ID</param>
        public SendMsgSettingData(int nIndex)
        {
            // Builds an empty entry for a given button index.
            this.nIndex = nIndex;
            strButtonTitle = "";
            listSendMessage = new List<string>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataDeserialized">Button ID</param>
        public SendMsgSettingData(SendMsgSettingData dataDeserialized)
        {
            nIndex = dataDeserialized.nIndex;
            strButtonTitle = dataDeserialized.strButtonTitle;
            // The message list is shared with the source, not copied, so editing one changes the
            // other.
            listSendMessage = dataDeserialized.listSendMessage;
        }

        #region Property
        /// <summary>Button ID</summary>
        [System.Xml.Serialization.XmlAttribute("Index")]
        public int nIndex { get; set; }
        /// <summary>Button title</summary>
        [System.Xml.Serialization.XmlElement("ButtonTitle")]
        public string strButtonTitle { get; set; }
        /// <summary>Send Message List</summary>
        [System.Xml.Serialization.XmlArray("SendMessageList")]
        [System.Xml.Serialization.XmlArrayItem("SendMessage")]
        public List<string> listSendMessage { get; set; }
        #endregion 
        #region Publicメソッド
        /// <summary>
        /// 指定したストリームに設定データを読み込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Read(Stream ms)
        {
            BinaryReader br = new BinaryReader(ms);
            // Index and title come first, matching the order Write uses.
            nIndex = br.ReadInt32();
            strButtonTitle = br.ReadString();
            // As many messages are read as this entry already holds.
            for (int i = 0; i < listSendMessage.Count; i++)
            {
                listSendMessage[i] = br.ReadString();
            }
        }
        /// <summary>
        /// 指定したストリームに設定データを書き込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Write(Stream ms)
        {
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(nIndex);
            bw.Write(strButtonTitle);
            // Messages are written without a count, so the reader must already hold as many
            // entries as follow.
            foreach(var sendmsg in listSendMessage)
            {
                bw.Write(sendmsg);
            }
        }

        #endregion

    }
    /// <summary>
    /// Control Event Data
    /// </summary>
    [Serializable()]
	public class CtrlEventData
	{
		/// <summary>Event List</summary>
		private static readonly string[] c_listCtrlEvent =
		{
			c_strCtrlEventOnConnected, 
			c_strCtrlEventOnClicked, 
			c_strCtrlEventOnTimer, 
			c_strCtrlEventOnReceived, 
		};

		/// <summary>Connect Event</summary>
		public static readonly string c_strCtrlEventOnConnected = "OnConnected";      // 接続
		/// <summary>Button Event</summary>
		public static readonly string c_strCtrlEventOnClicked = "OnClicked";          // ボタン入力
		/// <summary>Timer Event</summary>
		public static readonly string c_strCtrlEventOnTimer = "OnTimer";              // タイマー満了
		/// <summary>Received Event</summary>
		public static readonly string c_strCtrlEventOnReceived = "OnReceived";        // メッセージ受信

        /// <summary>
        /// Constructor
        /// </summary>
        public CtrlEventData()
		{
			// Numeric fields start at -1, strings empty and the send list empty.
			strType = string.Empty;
			nID = -1;
			nCtrlButtonNo = -1;
			nCtrlTimerNo = -1;
			nSetTimerValue = -1;
			strReceivedMessage = string.Empty;
			listSendMessage = new List<string>();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="dataDeserialized">Deserializeしたデータ</param>
		public CtrlEventData(CtrlEventData dataDeserialized)
		{
			strType = dataDeserialized.strType;
			nID = dataDeserialized.nID;
			nCtrlButtonNo = dataDeserialized.nCtrlButtonNo;
			nCtrlTimerNo = dataDeserialized.nCtrlTimerNo;
			nSetTimerValue = dataDeserialized.nSetTimerValue;
			strReceivedMessage = dataDeserialized.strReceivedMessage;
			// The send message list is shared with the source rather than copied.
			listSendMessage =  dataDeserialized.listSendMessage;
		}

		#region Property
		/// <summary>Event Type</summary>
		[System.Xml.Serialization.XmlAttribute("Type")]
		public string strType { get; set; }
		/// <summary>Event ID (Radio Input)</summary>
		[System.Xml.Serialization.XmlAttribute("ID")]
		public int nID { get; set; }
		/// <summary>Button Setting Number</summary>
		[System.Xml.Serialization.XmlElement("CtrlButtonNo")]
		public int nCtrlButtonNo { get; set; }
		/// <summary>Timer Setting Number</summary>
		[System.Xml.Serialization.XmlElement("CtrlTimerNo")]
		public int nCtrlTimerNo { get; set; }
		/// <summary>Timer Setting Value (ms)</summary>
		[System.Xml.Serialization.XmlElement("SetTimerValue")]
		public int nSetTimerValue { get; set; }
		/// <summary>Received Message</summary>
		[System.Xml.Serialization.XmlElement("ReceivedMessage")]
		public string strReceivedMessage { get; set; }
		/// <summary>Send Message List</summary>
		[System.Xml.Serialization.XmlArray("SendMessageList")]
		[System.Xml.Serialization.XmlArrayItem("SendMessage")]
		public List<string> listSendMessage { get; set; }

		#endregion

		#region ユーザ関数
		/// <summary>
		/// 制御名の有効値取得
		/// </summary>
		/// <param name="type">制御名</param>
		/// <returns>true:有効値、false：無効値</returns>
		protected bool IsEventTypeValue(string type)
		{
			foreach (string s in c_listCtrlEvent)
			{
				if (s.Equals(type))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// 指定した制御名と一致しているかどうか返す
		/// </summary>
		/// <param name="type">制御名</param>
		/// <returns>true:一致している、false：一致していない</returns>
		public bool IsEventType(string type)
		{
			// Comparison is exact and case-sensitive.
			if ( !strType.Equals(type)) { return false; }

			return true;
		}
		/// <summary>
		/// 指定した制御名と一致しているかどうか返す
		/// </summary>
		/// <param name="type">制御名</param>
		/// <param name="ID">ボタンID</param>
		/// <returns>true:一致している、false：一致していない</returns>
		public bool IsEventType(string type, int ID)
		{
			if ( !strType.Equals(type)) { return false; }

			// Both type and ID must match; -1 is compared like any other ID.
			if( nID != ID) { return false; }

			return true;
		}
		/// <summary>
		/// 指定した制御名と一致しているかどうか返す
		/// </summary>
		/// <param name="type">制御名</param>
		/// <param name="messageReceived">受信メッセージ</param>
		/// <returns>true:一致している、false：一致していない</returns>
		public bool IsEventType(string type, string messageReceived)
		{
			if ( !strType.Equals(type)) { return false; }

			// The received text must begin with the stored pattern; an empty pattern matches every
			// message.
			if( !messageReceived.StartsWith(strReceivedMessage)) { return false; }

			return true;
		}

		/// <summary>
		/// 指定したストリームに設定データを読み込む
		/// </summary>
		/// <param name="ms">ストリームデータ</param>
		public void Read(Stream ms)
		{
			// Only the type and four numbers travel in the binary form; the received message and
			// send list keep their current values.
			BinaryReader br = new BinaryReader(ms);
			strType = br.ReadString();
			nID = br.ReadInt32();
			nCtrlButtonNo = br.ReadInt32();
			nCtrlTimerNo = br.ReadInt32();
			nSetTimerValue = br.ReadInt32();
		}
		/// <summary>
		/// 指定したストリームに設定データを書き込む
		/// </summary>
		/// <param name="ms">ストリームデータ</param>
		public void Write(Stream ms)
		{
			// Writes the same five fields in the order Read consumes them.
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(strType);
			bw.Write(nID);
			bw.Write(nCtrlButtonNo);
			bw.Write(nCtrlTimerNo);
			bw.Write(nSetTimerValue);
		}

        /// <summary>
        /// メッセージテキストを取得する
        /// </summary>
        /// <param name="typeMessage">受信データタイプ</param>
        /// <returns>取得したメッセージ</returns>
        public string GetMessageText(string typeMessage)
		{
			// The stored pattern is returned unchanged unless the type is the binary-only one, in
			// which case it is upper-cased: "0a1b" becomes "0A1B".
			string retMessage = strReceivedMessage;
			if (string.IsNullOrEmpty(typeMessage) == false)
			{
				if (typeMessage.Equals(UnitBase.BASE.UNUIT.UnitConfigData.c_strMsgType_BinaryOnly))
				{ // Message Typeがバイナリの場合は、大文字に変換する
					retMessage = retMessage.ToUpper();
				}
			}
			return retMessage;
		}
        #endregion

	}
    /// <summary>
    /// Schedule Event Data
    /// </summary>
    [Serializable()]
    public class ScheduleEventData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ScheduleEventData()
        {
            // Index starts at 0, wait time at -1 and the message list empty.
            nIndex = 0;
            nWaitTime = -1;
            listSendMessage = new List<string>();
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nIndex"></param>
        public ScheduleEventData(int nIndex)
        {
            this.nIndex = nIndex;
            nWaitTime = -1;
            listSendMessage = new List<string>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataDeserialized">Deserialized data</param>
        public ScheduleEventData(ScheduleEventData dataDeserialized)
        {
            nIndex = dataDeserialized.nIndex;
            nWaitTime = dataDeserialized.nWaitTime;
            // Shares the message list with the source.
            listSendMessage = dataDeserialized.listSendMessage;
        }

        #region Property
        /// <summary>Index Number</summary>
        [System.Xml.Serialization.XmlAttribute("Index")]
        public int nIndex { get; set; }
        /// <summary>Wait Time</summary>
        [System.Xml.Serialization.XmlElement("WaitTime")]
        public int nWaitTime { get; set; }
        /// <summary>Send Message List</summary>
        [System.Xml.Serialization.XmlArray("SendMessageList")]
        [System.Xml.Serialization.XmlArrayItem("SendMessage")]
        public List<string> listSendMessage { get; set; }
        #endregion
        #region Publicメソッド
        /// <summary>
        /// 指定したストリームに設定データを読み込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Read(Stream ms)
        {
            BinaryReader br = new BinaryReader(ms);
            // Index and wait time come first as two 32-bit integers, then one string per message
            // already held.
            nIndex = br.ReadInt32();
            nWaitTime = br.ReadInt32();
            // As many messages are read as this entry already holds.
            for (int i = 0; i < listSendMessage.Count; i++)
            {
                listSendMessage[i] = br.ReadString();
            }
        }
        /// <summary>
        /// 指定したストリームに設定データを書き込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Write(Stream ms)
        {
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(nIndex);
            bw.Write(nWaitTime);
            // No message count is written.
            foreach (var sendmsg in listSendMessage)
            {
                bw.Write(sendmsg);
            }
        }

        #endregion

    }
    /// <summary>
    /// Schedule Event List
    /// </summary>
    [Serializable()]
    public class ScheduleEventList
    {
        /// <summary>
        /// Backing field for Title; every constructor and the setter store a non-null value here,
        /// so Title never reads as null.
        /// </summary>
        private string _title;
        /// <summary>
        /// Constructor
        /// </summary>
        public ScheduleEventList()
        {
            // A new pattern has an empty title, no repeat and no events.
            _title = string.Empty;
            IsScheduleRepeat = false;
            listEvent = new List<ScheduleEventData>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nIndex"></param>
        public ScheduleEventList(int nIndex)
        {
            _title = string.Empty;
            IsScheduleRepeat = false;
            listEvent = new List<ScheduleEventData>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataDeserialized">"Deserialized Data</param>
        public ScheduleEventList(ScheduleEventList dataDeserialized)
        {
            // The title goes through the property, and events are added by reference into a new
            // list.
            _title = dataDeserialized.Title;
            IsScheduleRepeat = dataDeserialized.IsScheduleRepeat;
            listEvent = new List<ScheduleEventData>();
            for (int index = 0; index < dataDeserialized.listEvent.Count; index++)
            {
                if (dataDeserialized.listEvent.Count > index)
                {
                    listEvent.Add(dataDeserialized.listEvent[index]);
                }
                else
                {
                    listEvent.Add(new ScheduleEventData());
                }
            }
        }

        #region Property
        [System.Xml.Serialization.XmlElement("Title")]
        /// <summary>Title display on Schedule</summary>
        public string Title
        {
            get
            {
                if (_title == string.Empty)
                {
                    return string.Empty;
                }
                return _title;
            }
            set
            {
                // Null and empty are both stored as empty.
                if (string.IsNullOrEmpty(value) == false)
                {
                    _title = value;
                }
                else
                {
                    _title = string.Empty;
                }
            }
        }
        /// <summary>
        /// Scheduleを自動で繰り返し送信する
        /// </summary>
        [System.Xml.Serialization.XmlElement("IsAutoRepeat")]
        public bool IsScheduleRepeat { get; set; }
        /// <summary>
        /// Scheduleの登録数
        /// </summary>
        public int ScheduleEventCount
        {
            get
            {
                int ret = 0;
                // A null list counts as zero events.
                if(listEvent != null)
                {
                    ret = listEvent.Count;
                }
                return ret;
            }
        }
        /// <summary>Control List</summary>
        [System.Xml.Serialization.XmlArray("EventList")]
        [System.Xml.Serialization.XmlArrayItem("CtrlEvent")]
        public List<ScheduleEventData> listEvent { get; set; }
        #endregion
        #region Publicメソッド
        /// <summary>
        /// 指定したストリームに設定データを読み込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Read(Stream ms)
        {
            BinaryReader br = new BinaryReader(ms);
            // Title, repeat flag, then each existing event in order; the stream holds no event
            // count.
            Title = br.ReadString();
            IsScheduleRepeat = br.ReadBoolean();
            foreach (var eventl in listEvent)
            {
                eventl.Read(ms);
            }
        }
        /// <summary>
        /// 指定したストリームに設定データを書き込む
        /// </summary>
        /// <param name="ms">ストリームデータ</param>
        public void Write(Stream ms)
        {
            BinaryWriter bw = new BinaryWriter(ms);
            // Mirrors Read: title string, one-byte boolean, then every event.
            bw.Write(Title);
            bw.Write(IsScheduleRepeat);
            foreach (var eventl in listEvent)
            {
                eventl.Write(ms);
            }
        }
        /// <summary>
        /// 指定した設定番号のデータを取り出す
        /// </summary>
        /// <param name="index">指定する設定番号</param>
        /// <returns>取り出したデータ／指定番号がない場合は”null”が返却される。</returns>
        public ScheduleEventData GetCtrlEventData(int index)
        {
            ScheduleEventData ret = null;
            // Searches by each event's nIndex, not its list position; the first match wins and no
            // match returns null.
            foreach(var data in listEvent)
            {
                if(data.nIndex == index) { ret = data; break; }
            }
            return ret;
        }
        #endregion
    }
}
