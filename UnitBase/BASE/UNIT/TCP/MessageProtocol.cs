/*
 * Frames and unframes byte messages according to Type: text ended by CR/LF, plain text, or binary
 * carried as hex text. On receive, GetReceiveMessage splits each incoming chunk into messages. For
 * the text types, bytes collect in _rcvMessage across calls until a CR or LF arrives. A partial
 * message starts a 1000 ms SimpleTimer, and if it expires, OnRcvMessageTimeout hands the partial
 * bytes to EventOnRcvMsgTimeout and clears the buffer. The receive parser and the timeout handler
 * share _rcvMessage and _indexRcvMessage. On send, GetSendMessage appends the terminator or
 * converts hex text to bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BASE.UNUIT;
using UnitBase.BASE.UNUIT;

namespace BASE.UNIT.TCP
{
	public class MessageProtocol
	{
		#region Protected Variable
		/// <summary>
		/// Capacity of the pending text message; a message that would grow past 1024 bytes is
		/// discarded.
		/// </summary>
		private const int c_rcvMessageBuffSize = 1024;
		/// <summary>
		/// Milliseconds to wait for the terminator of a partial text message.
		/// </summary>
		private const int c_timeoutRcvMessage = 1000;
		/// <summary>
		/// Timer id passed to SetTimer and compared against the id returned by ResetTimer.
		/// </summary>
		private const int c_idRcvMessageTimeout = 1;
		/// <summary>
		/// Bytes of the current unterminated text message; only the first _indexRcvMessage entries
		/// are valid.
		/// </summary>
		protected byte[] _rcvMessage;
		/// <summary>
		/// Count of pending bytes, set back to 0 when a message is delivered, dropped on overflow
		/// or flushed by the timeout.
		/// </summary>
		protected int _indexRcvMessage;
		private SimpleTimer _timerRcvMessage;
		#endregion

		#region event
		/// <summary>
		/// Receives a copy of the partial message that was still waiting when the timeout expired.
		/// </summary>
		public delegate void OnMessageTimeoutHandler( byte[] message );
		public event OnMessageTimeoutHandler EventOnRcvMsgTimeout;
		#endregion

		#region Constructor
		/// <summary>
		/// The timer is made here, so SimpleTimer captures the dispatcher of the constructing
		/// thread and posts timeouts to it.
		/// </summary>
		public MessageProtocol()
		{
			_rcvMessage = new byte[c_rcvMessageBuffSize];
			_indexRcvMessage = 0;
			EventOnRcvMsgTimeout = null;
			CreateRcvMsgTimer();
		}
		#endregion

		#region Protected Method
		#region Convert
		/// <summary>
		/// Is this Ascii
		/// </summary>
		protected bool IsAscii( byte dataAscii )
		{
			//============================
			// 0-9 : 0x30('0') ～ 0x39('9')
			// A〜F : 0x41('A') ～ 0x46('F')
			// a-f : 0x61('a') ～ 0x66('f')
			//============================
			if ( dataAscii < 0x30 )
			{
				return false;
			}
			// Bytes above '9' are checked against the letter ranges, so for example 0x47 ('G')
			// falls between 0x46 and 0x61 and is rejected.
			if ( dataAscii > 0x39 )
			{
				if ( dataAscii < 0x41 )
				{
					return false;
				}
				if ( dataAscii > 0x46 )
				{
					if ( dataAscii < 0x61 )
					{
						return false;
					}
					if ( dataAscii > 0x66 )
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Convert 4Bit-Ascii to 4Bit-bin
		/// ex) 0x30('0') → 0x00  0x46('F') → 0x0f
		/// </summary>
		protected byte ConvertAsciiToBin_4Bit( byte dataAscii )
		{
			// 0xFF marks invalid input, and callers treat any result above 0x0F as a failure.
			byte dataBin = 0xFF;
			//============================
			// @data is not Ascii
			//============================
			if ( IsAscii( dataAscii ) == false )
			{
				return dataBin;
			}
			//============================
			// @data is in '0' to '9'
			//============================
			if ( ( dataAscii >= 0x30 ) && ( dataAscii <= 0x39 ) )
			{
				dataBin = (byte)( dataAscii - 0x30 );
				return dataBin;
			}
			//============================
			// @data is in 'A' to 'F'
			//============================
			if ( ( dataAscii >= 0x41 ) && ( dataAscii <= 0x46 ) )
			{
				// Example: 'C' (0x43) gives 0x43 - 0x41 + 0x0A = 0x0C.
				dataBin = (byte)( ( dataAscii - 0x41 ) + 0x0A );
				return dataBin;
			}
			//============================
			// @data is in 'a' to 'f'
			//============================
			if ( ( dataAscii >= 0x61 ) && ( dataAscii <= 0x66 ) )
			{
				dataBin = (byte)( ( dataAscii - 0x61 ) + 0x0A );
				return dataBin;
			}
			return dataBin;
		}

		/// <summary>
		/// Convert 8Bit-Ascii to 8Bit-bin
		/// ex) 0x30,0x30('00') → 0x00  0x46,0x46('FF') → 0xFF
		/// </summary>
		protected byte ConvertAsciiToBin( byte dataAsciiHigh, byte dataAsciiLow )
		{
			byte dataBinHigh;
			byte dataBinLow;
			byte dataBin;
			dataBinHigh = ConvertAsciiToBin_4Bit( dataAsciiHigh );
			// A non-hex character throws DataException, which MakeBinaryMessage catches and turns
			// into a null result.
			if ( dataBinHigh > 0x0F )
			{
				throw new DataException();
			}
			// Example: '3','F' gives 0x03 << 4 = 0x30, then 0x30 | 0x0F = 0x3F.
			dataBin = (byte)( dataBinHigh << 4 );
			dataBinLow = ConvertAsciiToBin_4Bit( dataAsciiLow );
			if ( dataBinLow > 0x0F )
			{
				throw new DataException();
			}
			dataBin |= dataBinLow;
			return dataBin;
		}

		/// <summary>
		/// Convert binary data to 2 Byte Ascii data
		/// </summary>
		protected int GetBinToAscii( byte binary, byte[] arrayAsciiData, int index )
		{
			// Writes two uppercase hex characters at index, high nibble first, and always returns
			// 2; the array needs room for both bytes. Example: 0x3C gives '3','C'.
			int cntIndex;

			byte data2 = 0;

			byte data;

			cntIndex = 0;
			while ( cntIndex < 2 )
			{
				data = (byte)( binary & 0xF0 );
				data >>= 4;

				if ( data <= 9 )
				{
					data2 = (byte)( data + '0' );
				}
				else
				{
					data -= 10;
					data2 = (byte)( data + 'A' );
				}

				//Add
				arrayAsciiData[index++] = data2;

				// Moves the low nibble into the high position for the second pass; the byte cast
				// drops the shifted-out bits.
				binary <<= 4;
				cntIndex++;
			}

			return cntIndex;
		}

		/// <summary>
		/// Same conversion as ConvertAsciiToBin, but it returns 0xFFFF instead of throwing; a valid
		/// result never exceeds 0xFF.
		/// </summary>
		protected ushort usGetBinaryFromAscii( byte ucAsciiHigh, byte ucAsciiLow )
		{
			byte data;
			ushort ret = 0x00;

			data = ConvertAsciiToBin_4Bit( ucAsciiHigh );
			if ( data > 0x0F )
			{
				return 0xFFFF;
			}
			ret = (ushort)( data << 4 );

			data = ConvertAsciiToBin_4Bit( ucAsciiLow );
			if ( data > 0x0F )
			{
				return 0xFFFF;
			}

			ret |= data;

			return ret;
		}

		/// <summary>
		/// Turns hex text into bytes, for example "4A0F" into {0x4A, 0x0F}. It returns null for
		/// null, empty or odd-length input, or for any non-hex character.
		/// </summary>
		protected byte[] MakeBinaryMessage( byte[] arrayAsciiData )
		{
			byte[] arrayData = null;
			if ( arrayAsciiData == null || arrayAsciiData.Length == 0 )
			{
				return arrayData;
			}

			int length = arrayAsciiData.Length;
			int nStep = 2;

			// Each output byte needs a pair of characters, so an odd length cannot be converted.
			if ( ( length % nStep ) != 0 )
			{
				return arrayData;
			}

			int get = 0;
			int s = 0;

			try
			{
				arrayData = new byte[length / nStep];
				int sum = 0;
				while ( sum < length )
				{
					byte high = arrayAsciiData[get++];
					byte low = arrayAsciiData[get++];
					arrayData[s++] = ConvertAsciiToBin( high, low );
					sum += nStep;
				}
			}
			catch ( Exception )
			{
				arrayData = null;
			}

			return arrayData;
		}

		/// <summary>
		/// Turns bytes into uppercase hex text twice as long, for example {0x4A, 0x0F} into "4A0F".
		/// It returns null for null or empty input.
		/// </summary>
		protected byte[] MakeAsciiMessage( byte[] arrayBinaryData )
		{
			byte[] arrayData = null;
			if ( arrayBinaryData == null || arrayBinaryData.Length == 0 )
			{
				return arrayData;
			}

			try
			{
				arrayData = new byte[arrayBinaryData.Length * 2];
				int index = 0;
				foreach ( byte data in arrayBinaryData )
				{
					int cntGet = GetBinToAscii( data, arrayData, index );
					if ( cntGet <= 0 )
					{
						arrayData = null;
						break;
					}

					index += cntGet;
				}
			}
			catch ( Exception )
			{
				arrayData = null;
			}

			return arrayData;
		}
		#endregion


		protected void CreateRcvMsgTimer()
		{
			_timerRcvMessage = new SimpleTimer();
			_timerRcvMessage.EventOnTimeout += this.OnRcvMessageTimeout;
		}

		/// <summary>
		/// Each call replaces any running timer through SimpleTimer.InitTimer, so the 1000 ms
		/// window restarts from now.
		/// </summary>
		protected bool SetRcvMsgTimer()
		{
			bool result = false;
			if ( _timerRcvMessage != null )
			{
				result = _timerRcvMessage.SetTimer( c_idRcvMessageTimeout, c_timeoutRcvMessage );
			}

			return result;
		}

		/// <summary>
		/// Returns true only when a running timer with this id was stopped; a timer that already
		/// fired reports -1 and gives false.
		/// </summary>
		protected bool ResetRcvMsgTimer()
		{
			bool result = false;
			if ( _timerRcvMessage != null )
			{
				if ( _timerRcvMessage.ResetTimer() == c_idRcvMessageTimeout )
				{
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Runs from SimpleTimer on the expiry of the timer. The buffer is cleared even when
		/// nothing is subscribed, and an empty buffer raises nothing.
		/// </summary>
		protected void OnRcvMessageTimeout( int idTimer )
		{
			if ( _indexRcvMessage > 0 )
			{
				int buffSize = _indexRcvMessage;
				_indexRcvMessage = 0;
				if ( EventOnRcvMsgTimeout != null )
				{
					byte[] message = new byte[buffSize];
					Array.Copy( _rcvMessage, 0, message, 0, buffSize );
					EventOnRcvMsgTimeout( message );
				}
			}
		}

		/// <summary>
		/// Get Receive Message Type0 & 1
		/// </summary>
		protected byte[] GetReceiveMessageTextCrLf( byte[] arrayReceiveData, int indexStart, out int lengthGetRcvData, out int lengthGetCrLfData )
		{
			byte[] rtRcvData = null;
			lengthGetRcvData = 0;
			lengthGetCrLfData = 0;

			if ( arrayReceiveData == null )
			{
				return rtRcvData;
			}

			if ( indexStart < 0 || indexStart >= arrayReceiveData.Length )
			{
				return rtRcvData;
			}

			// Only the text up to the next CR or LF joins the buffered message. On overflow the
			// partial message is dropped and no bytes are counted as read, so GetReceiveMessage
			// stops processing this chunk.
			int indexCrLf = Array.FindIndex( arrayReceiveData, indexStart, data => data == 0x0D || data == 0x0A );
			// Counts only the bytes before the first CR or LF, because only those join the buffer.
			int lengthRcvData = ( indexCrLf < 0 ? arrayReceiveData.Length : indexCrLf ) - indexStart;
			if ( ( _indexRcvMessage + lengthRcvData ) > c_rcvMessageBuffSize )
			{
				_indexRcvMessage = 0;
				return rtRcvData;
			}
			// Copies text bytes, then counts the run of CR/LF after them, and stops at the first
			// text byte after that run. Example: "AB\r\nCD" gives read 2 and CR/LF 2, so the next
			// call starts at 'C'.
			for ( int index = indexStart; index < arrayReceiveData.Length; index++ )
			{
				byte dataTmp = arrayReceiveData[index];
				if ( dataTmp == 0x0D || dataTmp == 0x0A ) //CR or LF
				{
					lengthGetCrLfData++;
					continue;
				}
				else
				{
					if ( lengthGetCrLfData > 0 )
					{
						break;
					}

					_rcvMessage[_indexRcvMessage++] = dataTmp;
					lengthGetRcvData++;
				}
			}
			// A terminator completes the message, even one that began in an earlier chunk: the
			// timer is stopped, the bytes are copied out and the buffer is cleared.
			if ( _indexRcvMessage > 0 )
			{
				if ( lengthGetCrLfData > 0 )
				{
					ResetRcvMsgTimer();
					rtRcvData = new byte[_indexRcvMessage];
					Array.Copy( _rcvMessage, 0, rtRcvData, 0, _indexRcvMessage );
					_indexRcvMessage = 0;
				}
				else
				{
					// No terminator yet, so the timer is restarted; the partial bytes are flushed
					// after 1000 ms unless more data ends them.
					SetRcvMsgTimer();
				}
			}

			return rtRcvData;

		}


		/// <summary>
		/// Get Send Message Type0
		/// </summary>
		protected byte[] GetSendMessageTextCrLf( byte[] arraySendData )
		{
			// Example: {0x41} becomes {0x41, 0x0D, 0x0A}. The input must be non-null, which
			// GetSendMessage ensures.
			byte[] rtSendData = null;

			int lengthSend = arraySendData.Length;
			rtSendData = new byte[lengthSend + 2];
			Array.Copy( arraySendData, rtSendData, arraySendData.Length );
			rtSendData[lengthSend++] = 0x0D;// CR
			rtSendData[lengthSend++] = 0x0A;// LF

			return rtSendData;
		}


		/// <summary>
		/// Get Send Message Type1
		/// </summary>
		protected byte[] GetSendMessageTextCr( byte[] arraySendData )
		{
			byte[] rtSendData = null;

			int lengthSend = arraySendData.Length;
			rtSendData = new byte[lengthSend + 1];
			Array.Copy( arraySendData, rtSendData, arraySendData.Length );
			rtSendData[lengthSend++] = 0x0D;// CR

			return rtSendData;
		}


		/// <summary>
		/// Get Send Message Type2
		/// </summary>
		protected byte[] GetSendMessageTextLf( byte[] arraySendData )
		{
			byte[] rtSendData = null;

			int lengthSend = arraySendData.Length;
			rtSendData = new byte[lengthSend + 1];
			Array.Copy( arraySendData, rtSendData, arraySendData.Length );
			rtSendData[lengthSend++] = 0x0A;// LF

			return rtSendData;
		}


		/// <summary>
		/// Get Receive Message Type3
		/// </summary>
		protected byte[] GetReceiveMessageTextOnly( byte[] arrayReceiveData )
		{
			return arrayReceiveData;
		}


		/// <summary>
		/// Get Send Message Type3
		/// </summary>
		protected byte[] GetSendMessageTextOnly( byte[] arraySendData )
		{
			return arraySendData;
		}


		/// <summary>
		/// Get Receive Message Type4
		/// </summary>
		protected byte[] GetReceiveMessageBinaryOnly( byte[] arrayReceiveData )
		{
			// In binary mode a received chunk is returned as hex text, the reverse of the send
			// direction.
			return MakeAsciiMessage( arrayReceiveData );
		}


		/// <summary>
		/// Get Send Message Type4
		/// </summary>
		protected byte[] GetSendMessageBinaryOnly( byte[] arraySendData )
		{
			// Hex text becomes raw bytes; odd length or a non-hex character gives null.
			return MakeBinaryMessage( arraySendData );
		}

		#endregion

		#region Public Method
		/// <summary>
		/// Returns the messages completed by this chunk, which may be an empty list. It returns
		/// null for null or empty input, or when an exception occurs.
		/// </summary>
		public List<byte[]> GetReceiveMessage( byte[] arrayReceiveData )
		{
			List<byte[]> rtRcvData = null;

			if ( arrayReceiveData == null )
			{
				return rtRcvData;
			}
			//=============================
			// param check
			//=============================
			if ( arrayReceiveData == null || arrayReceiveData.Length == 0 )
			{
				return rtRcvData;
			}

			try
			{
				//=============================
				// Initialze variable
				//=============================
				int index = 0;
				int lengthGetCrLfData = 0;
				int lengthGetRcvData = 0;
				//get receive message length
				int lengthRcvData = arrayReceiveData.Length;
				byte[] messageTmp = null;

				rtRcvData = new List<byte[]>();
				//=============================
				// Loop for get multi valid receive message
				//=============================
				while ( index < lengthRcvData )
				{
					// All three text types share one parser, which accepts either CR or LF as a
					// terminator.
					switch ( Type )
					{
						case UnitConfigData.c_typeMsg_TextCrLf:
						case UnitConfigData.c_typeMsg_TextCr:
						case UnitConfigData.c_typeMsg_TextLf:
							messageTmp = GetReceiveMessageTextCrLf( arrayReceiveData, index, out lengthGetRcvData, out lengthGetCrLfData );
							break;
						case UnitConfigData.c_typeMsg_TextOnly:
							// The whole chunk is one message, and index moves past the end, so the
							// loop runs once.
							messageTmp = GetReceiveMessageTextOnly( arrayReceiveData );
							lengthGetRcvData = messageTmp.Length;
							lengthGetCrLfData = 0;
							break;
						case UnitConfigData.c_typeMsg_BinaryOnly:
							// The converted length is twice the input length, so index passes the
							// end and the loop stops after one pass.
							messageTmp = GetReceiveMessageBinaryOnly( arrayReceiveData );
							lengthGetRcvData = messageTmp.Length;
							lengthGetCrLfData = 0;
							break;
						default:
							messageTmp = null;
							lengthGetRcvData = 0;
							break;
					}
					if ( messageTmp != null && messageTmp.Length != 0 )
					{
						rtRcvData.Add( messageTmp );
					}
					// No bytes consumed (buffer overflow or unknown Type) ends the loop instead of
					// spinning on the same index.
					if ( lengthGetRcvData + lengthGetCrLfData <= 0 )
					{
						break;
					}
					index = index + lengthGetRcvData + lengthGetCrLfData;
				}
			}
			catch ( Exception )
			{
				rtRcvData = null;
			}

			return rtRcvData;
		}

		/// <summary>
		/// GetSendMessage
		/// </summary>
		public byte[] GetSendMessage( byte[] arraySendData )
		{
			// Returns null for null or empty input, an unknown Type, or a failed conversion in
			// binary mode.
			byte[] rtSendData = null;
			if ( arraySendData == null || arraySendData.Length == 0 )
			{
				return rtSendData;
			}
			try
			{
				switch ( Type )
				{
					case UnitConfigData.c_typeMsg_TextCrLf:
						rtSendData = GetSendMessageTextCrLf( arraySendData );
						break;

					case UnitConfigData.c_typeMsg_TextCr:
						rtSendData = GetSendMessageTextCr( arraySendData );
						break;

					case UnitConfigData.c_typeMsg_TextLf:
						rtSendData = GetSendMessageTextLf( arraySendData );
						break;

					case UnitConfigData.c_typeMsg_TextOnly:
						rtSendData = GetSendMessageTextOnly( arraySendData );
						break;

					case UnitConfigData.c_typeMsg_BinaryOnly:
						rtSendData = GetSendMessageBinaryOnly( arraySendData );
						break;

					default:
						rtSendData = null;
						break;
				}
			}
			catch ( Exception )
			{
				rtSendData = null;
			}

			return rtSendData;
		}

		/// <summary>
		/// Selects the framing and is compared with the UnitConfigData message-type constants in
		/// both directions.
		/// </summary>
		public int Type { get; set; } 
		#endregion

	}
}
