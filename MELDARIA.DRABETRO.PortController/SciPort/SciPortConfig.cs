/*
 * Holds the serial line settings for one port and checks whether they can be used. The constructor
 * fills in COM1 at 19200 baud, even parity, 8 data bits and one stop bit. IsEnable accepts a
 * config only with a non-empty port name, a baud rate from a fixed list and a data length of 7 or
 * 8; parity and stop bits are taken as set. The config always reports itself as a client, never a
 * server.
 */
namespace MELDARIA.DRABETRO.PortController.SciPort
{
    /// <summary>
    /// SCIポート設定情報クラス
    /// </summary>
    public class SciPortConfig : PortConfig
    {
        /// <summary>
        /// パリティ種別
        /// </summary>
        public enum PARITY
        {
            /// <summary>
            /// The driver casts this value straight to System.IO.Ports.Parity, so the numbers must
            /// stay None 0, Odd 1, Even 2, Mark 3, Space 4.
            /// </summary>
            None = 0,
            Odd,
            Even,
            Mark,
            Space,
        }
            
        /// <summary>
        /// ストップビット
        /// </summary>
        public enum STOPBITS
        {
            /// <summary>
            /// The driver casts this straight to System.IO.Ports.StopBits, so the numbers must stay
            /// None 0, One 1, Two 2, OnePointFive 3.
            /// </summary>
            None = 0,
            One,
            Two,
            OnePointFive,
        }

        protected string _strPortName;		// ポート名称
        protected int _nBodeRate;		// ボーレート
        protected PARITY _nParity;		// パリティ

        protected int _nBitLength;		// データ長	7 or 8 
        protected STOPBITS _nStopBit;		// ストップビット

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SciPortConfig()
        {
            // The title field belongs to the base PortConfig; only the name and line settings are
            // declared here.
            _strPortTitle = "COM1ポート";
            _strPortName = "COM1";
            _nBodeRate = 19200;
            _nParity = PARITY.Even;
            _nBitLength = 8;
            _nStopBit = STOPBITS.One;
        }

        /// <summary>
        /// ボーレート内容チェック
        /// </summary>
        /// <return> false=ボーレート値異常,true=ボーレート値正常 </return>
        protected bool IsEnableBodeRate()
        {
            bool ret = false;	// return code

            // Only the seven listed rates pass; for example 14400 or 0 makes IsEnable return
            // false.
            switch (this.BodeRate)
            {
                case 2400:
                case 4800:
                case 9600:
                case 19200:
                case 38400:
                case 57600:
                case 115200:
                    ret = true;
                    break;
                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// データ長内容チェック
        /// </summary>
        /// <return> false=データ長異常,true=データ長正常 </return>
        protected bool IsEnableBitLength()
        {
            bool ret = false;	// return code
            // Only 7 and 8 data bits are accepted; 5 or 6 fail.
            switch (this.BitLength)
            {
                case 7:
                case 8:
                    ret = true;
                    break;
                default:
                    ret = false;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// ポート名称
        /// </summary>
        public string PortName
        {
            get { return _strPortName; }
            set { _strPortName = value; }
        }

        /// <summary>
        /// ボーレート
        /// </summary>
        public int BodeRate
        {
            get { return _nBodeRate; }
            set { _nBodeRate = value; }
        }

        /// <summary>
        /// パリティ
        /// </summary>
        public PARITY Parity
        {
            get { return _nParity; }
            set { _nParity = value; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public int BitLength
        {
            get { return _nBitLength; }
            set { _nBitLength = value; }
        }

        /// <summary>
        /// ストップビット
        /// </summary>
        public STOPBITS StopBit
        {
            get { return _nStopBit; }
            set { _nStopBit = value; }
        }

        /// <summary>
        /// 設定情報が正しいか確認する
        /// </summary>
        /// <return> false=設定エラー,true=設定OK </return>
        public override bool IsEnable()
        {
            // The checks run in order, and the first one that fails returns false.
            if (this.PortName.Length == 0)
            {
                return false;
            }
            if (!this.IsEnableBodeRate())
            {
                return false;
            }
            if (!this.IsEnableBitLength())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// サーバ通信かどうかを返す
        /// <return> SCIサーバの場合 true 、SCIクライアントの場合 false </return>
        /// </summary>
        public override bool IsServer()
        {
            // A serial port here is always a client, and SciPortDriver.IsServer passes this answer
            // on.
            return false;
        }
    }
}
