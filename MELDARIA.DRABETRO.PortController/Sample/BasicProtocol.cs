/*
 * Runs a half-duplex link protocol: an ENQ/ACK bid opens a session, frames are STX, payload, ETX
 * and an XOR check byte, a NAK or a timeout causes up to three retries, and EOT closes the
 * session. ProcessReceiveData feeds each incoming byte to nProcessReceive or nProcessSend
 * depending on _protocolStatus, and SendAnswer turns the returned code into a reply byte.
 * SetSendMessage queues outgoing messages and bids when the link is idle; the peer's ACK then has
 * the oldest message framed by MakeSendData and sent. ProcessTimeout drives retries and restarts
 * bids for queued messages. Subclasses replace the framing, the byte handlers, the reply format
 * and the receive decoding through the virtual methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class BasicProtocol : PortProtocol
    {
        /// <summary>
        /// Host and client behave the same except that a client yields when both sides bid with ENQ
        /// at once. BASIC_MODE_MAX is only used as an upper bound.
        /// </summary>
        public enum BasicProtocolMode
        {
            BASIC_MODE_CLIENT = 0,
            BASIC_MODE_HOST,
            BASIC_MODE_MAX
        };

        /// <summary>
        /// The order matters: ProcessReceiveData sends bytes to nProcessReceive for every state
        /// below BASIC_PS_SND_ENQACK and to nProcessSend otherwise. BASIC_PS_MAX is 6, so the
        /// timeout status code reported below is 16.
        /// </summary>
        protected enum BasicProtocolStatus
        {
            BASIC_PS_IDLE = 0,
            BASIC_PS_RCV_STX,
            BASIC_PS_RCV_DATA,
            BASIC_PS_RCV_BCC,
            BASIC_PS_SND_ENQACK,
            BASIC_PS_SND_MSGACK,
            BASIC_PS_MAX
        };

        /// <summary>
        /// Chooses what ProcessTimeout discards when the peer never answers an ENQ: the whole send
        /// queue, or only its oldest message.
        /// </summary>
        public enum TimeoutModeSndENQ
        {
            TMSE_RemoveAllMsg = 0,
            TMSE_RemoveTopMsg
        }

        //Basic Protocol 시간 초과 코드.
        public const int c_BasicProtocolStatus_Timeout = (int)BasicProtocolStatus.BASIC_PS_MAX + 10;

        // 메세지 최대 길이. 
        protected const int c_MessageBuffMax = 4096;
        //최대 재시도 회수.
        protected const int c_RetryMax = 3;
        //타이머 ID
        protected const int c_TimerID = 1;
        //타임 아웃 시간.
        protected const int c_Timeout = 1000; //[ms] 

        //report values from OnReceiveProcess
        protected const int c_RcvAnswerCode_ACK = -1;
        /// <summary>
        /// Answer codes must stay negative and distinct, because SendAnswer treats any positive
        /// value as a message length to acknowledge, and treats 0 as no reply.
        /// </summary>
        protected const int c_RcvAnswerCode_NAK = -2;
        protected const int c_RcvAnswerCode_ENQ = -3;
        protected const int c_RcvAnswerCode_EOT = -4;

        protected BasicProtocolMode _protocolMode;
        /// <summary>
        /// Read without taking the lock everywhere in this class; changed only through SetStatus.
        /// </summary>
        protected BasicProtocolStatus _protocolStatus;
        /// <summary>
        /// Counts NAKs or timeouts for the current step. Compared with c_RetryMax (3), so the
        /// fourth failure gives up.
        /// </summary>
        protected int _nRetryCounter;

        /// <summary>
        /// Running XOR of the current frame's payload and ETX, which is compared with the received
        /// BCC.
        /// </summary>
        protected byte _ucCheckCode;
        /// <summary>
        /// Working buffer of c_MessageBuffMax bytes, reused for each frame; SetReceiveMessage
        /// copies completed messages out of it.
        /// </summary>
        protected byte[] _tRcvMessage;
        /// <summary>
        /// The last framed message, kept so SendRetryMessage can resend it.
        /// </summary>
        protected byte[] _tSendData;
        protected int _nRcvMessageIndex;

        /// <summary>
        /// Completed messages, oldest first, waiting for ProcessReceiveMessage or GetRcvMessage.
        /// </summary>
        protected List<byte[]> _lstRcvMessage;
        /// <summary>
        /// Messages waiting to be sent, oldest first. The queue helpers guard it with
        /// _lockSndMessage.
        /// </summary>
        protected List<byte[]> _lstSndMessage;

        private Object _lockStatus = new object();
        private Object _lockSndMessage = new object();

        public TimeoutModeSndENQ TimeoutModeSnd;

        public BasicProtocol(BasicProtocolMode eMode)
        {
            // Any mode at or above BASIC_MODE_MAX falls back to client.
            if (eMode >= BasicProtocolMode.BASIC_MODE_MAX)
            {
                eMode = BasicProtocolMode.BASIC_MODE_CLIENT;
            }
            _protocolMode = eMode;
            _protocolStatus = BasicProtocolStatus.BASIC_PS_IDLE;
            _nRetryCounter = 0;

            _ucCheckCode = 0;
            _tRcvMessage = new byte[c_MessageBuffMax];
            _nRcvMessageIndex = 0;
            _lstRcvMessage = new List<byte[]>();
            _lstSndMessage = new List<byte[]>();

            TimeoutModeSnd = TimeoutModeSndENQ.TMSE_RemoveAllMsg;
        }


        protected override bool ProcessReceiveData(byte[] tRcvData)
        {
            bool bRcvMessage = false;

            // Each arrival restarts the timer, so ProcessTimeout runs only after c_Timeout (1000
            // ms) without incoming data.
            SetTimer(c_TimerID, c_Timeout);

            ProcessChangeStatus(PortStatusCode.c_PortStatus_Received);

            // An exception ends processing of this chunk: the remaining bytes are dropped and the
            // exception is swallowed.
            try
            {
                // 수신 data 처리.
                foreach (byte ucData in tRcvData)
                {
                    int nAnswer = 0;

                    if (_protocolStatus < BasicProtocolStatus.BASIC_PS_SND_ENQACK)
                    {
                        //수신 중일 때,
                        nAnswer = nProcessReceive(ucData);


                        // A positive answer is the length of a message that passed its check; the
                        // first nAnswer bytes of the working buffer are queued as a new message.
                        if (nAnswer > 0)
                        {
                            SetReceiveMessage(_tRcvMessage, nAnswer);
                            bRcvMessage = true;
                        }
                    }
                    else
                    {
                        //송신 중일 때
                        nAnswer = nProcessSend(ucData);
                    }

                    // 응답 송신.
                    SendAnswer(nAnswer);
                }
            }

            catch (System.Exception)
            {
            }

            //정상 종결.
            if (bRcvMessage)
            {
                // Queued messages are offered to the handler only after the whole chunk has been
                // processed; the result tells whether any message was accepted.
                bRcvMessage = PostReceiveMessage();
            }

            return bRcvMessage;
        }


        /// <summary>
        /// Always returns false. Each branch decides on a retry or on giving up, and any reply is
        /// sent through SendAnswer at the end.
        /// </summary>
        protected override bool ProcessTimeout(int nTimerID)
        {
            int nAnswer = 0;

            switch (_protocolStatus)
            {
                case BasicProtocolStatus.BASIC_PS_RCV_STX:
                case BasicProtocolStatus.BASIC_PS_RCV_DATA:
                case BasicProtocolStatus.BASIC_PS_RCV_BCC:
                    // With the counter starting at 0, timeouts one to three send NAK and wait
                    // again for STX; the fourth goes idle, sends EOT and reports
                    // c_BasicProtocolStatus_Timeout.
                    _nRetryCounter++;
                    if (_nRetryCounter <= c_RetryMax)
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                        nAnswer = c_RcvAnswerCode_NAK;
                    }
                    else
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        nAnswer = c_RcvAnswerCode_EOT;
                        ProcessChangeStatus(c_BasicProtocolStatus_Timeout);
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_SND_ENQACK:
                    _nRetryCounter++;
                    if (_nRetryCounter <= c_RetryMax)
                    {
                        // Repeats the bid.
                        nAnswer = c_RcvAnswerCode_ENQ;
                    }
                    else
                    {
                        if (TimeoutModeSnd == TimeoutModeSndENQ.TMSE_RemoveAllMsg)
                        {
                            ClearSndMsgQue(10);
                        }
                        else
                        {
                            // Dequeues and drops only the oldest message.
                            GetSendMessage();
                        }
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        nAnswer = c_RcvAnswerCode_EOT;
                        ProcessChangeStatus(c_BasicProtocolStatus_Timeout);
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_SND_MSGACK:
                    _nRetryCounter++;
                    if (_nRetryCounter <= c_RetryMax)
                    {
                        // Resends the last frame unchanged.
                        SendRetryMessage();
                    }
                    else
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        nAnswer = c_RcvAnswerCode_EOT;
                        ProcessChangeStatus(c_BasicProtocolStatus_Timeout);
                    }
                    break;

                default:
                    // In idle with messages queued, the timeout acts as the trigger to bid again
                    // with ENQ; this is how a message queued while the link was busy gets sent.
                    if (_protocolStatus == BasicProtocolStatus.BASIC_PS_IDLE)
                    {
                        if (_lstSndMessage.Count > 0)
                        {
                            nAnswer = c_RcvAnswerCode_ENQ;
                            SetStatus(BasicProtocolStatus.BASIC_PS_SND_ENQACK, 10);
                            _nRetryCounter = 0;
                            SetTimer(c_TimerID, c_Timeout);
                        }
                    }
                    // With nothing to do, the state is forced to idle and the timer is stopped;
                    // unknown states are handled the same way.
                    if (nAnswer == 0)
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        ResetTimer(c_TimerID);
                    }
                    break;
            }

            // 응답 송신.
            SendAnswer(nAnswer);

            return false;    // Answer는 송신하지 않는다.
        }

        public override bool SetSendMessage(byte[] tMessage)
        {
            // Null or empty messages are refused and nothing is queued.
            if (tMessage == null)
            {
                return false;
            }
            int nLength = tMessage.Length;

            if (nLength == 0)
            {
                return false;
            }

            bool bSetSendMessage = SetSendMessage(tMessage, nLength);

            // Only an idle link starts a bid here. Otherwise the message waits in the queue until
            // the running session sends it or a timeout finds the link idle.
            if (_protocolStatus == BasicProtocolStatus.BASIC_PS_IDLE)
            {
                // This call waits up to c_Timeout (1000 ms) for the lock instead of 10 ms, and ENQ
                // is sent only if this call actually changed the state.
                if (SetStatus(BasicProtocolStatus.BASIC_PS_SND_ENQACK, c_Timeout))
                {
                    SendAnswer(c_RcvAnswerCode_ENQ);
                    _nRetryCounter = 0;
                    SetTimer(c_TimerID, c_Timeout);
                }
            }
            // Reports whether the message was queued, not whether a bid started.
            return bSetSendMessage;
        }

        /// <summary>
        /// Returns true only when the lock is taken within nTimeout ms and the state really
        /// changes; setting the current state again returns false and changes nothing.
        /// </summary>
        protected bool SetStatus(BasicProtocolStatus eStatus, int nTimeout = 10)
        {
            bool bSetStatus = false;
            bool bLocked = false;
            try
            {
                bLocked = Monitor.TryEnter(_lockStatus, nTimeout);
                if (bLocked && (_protocolStatus != eStatus))
                {
                    _protocolStatus = eStatus;
                    bSetStatus = true;
                }
            }

            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(_lockStatus);
                }
            }

            return bSetStatus;
        }

        /// <summary>
        /// Returns the number of messages removed.
        /// </summary>
        protected int ClearRcvMsgQue(int nTimeout = 10)
        {
            int nCount = _lstRcvMessage.Count;
            _lstRcvMessage.Clear();
            return nCount;
        }

        protected bool SetRcvMsgQue(byte[] tRcvMessage, int nTimeout = 10)
        {
            _lstRcvMessage.Add(tRcvMessage);
            return true;
        }

        /// <summary>
        /// Takes the oldest message. An empty list throws, so callers check Count first, as
        /// GetReceiveMessage does.
        /// </summary>
        protected byte[] GetRcvMsgQue(int nTimeout = 10)
        {
            byte[] tRcvMessage = null;

            tRcvMessage = _lstRcvMessage[0];
            _lstRcvMessage.Remove(tRcvMessage);

            return tRcvMessage;
        }

        /// <summary>
        /// The count is read before the lock is taken, and it is returned even if the lock times
        /// out and nothing is cleared.
        /// </summary>
        protected int ClearSndMsgQue(int nTimeout = 10)
        {
            int nCount = _lstSndMessage.Count;
            bool bLocked = false;
            try
            {
                bLocked = Monitor.TryEnter(_lockSndMessage, nTimeout);
                if (bLocked)
                {
                    _lstSndMessage.Clear();
                }
            }
            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(_lockSndMessage);
                }
            }

            return nCount;
        }

        /// <summary>
        /// Returns false without queuing when the lock is not obtained within nTimeout ms.
        /// </summary>
        protected bool SetSndMsgQue(byte[] tSndMessage, int nTimeout = 10)
        {
            bool bRcvMessage = false;
            bool bLocked = false;

            try
            {
                bLocked = Monitor.TryEnter(_lockSndMessage, nTimeout);
                if (bLocked)
                {
                    _lstSndMessage.Add(tSndMessage);
                    bRcvMessage = true;
                }
            }

            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(_lockSndMessage);
                }
            }

            return bRcvMessage;
        }

        /// <summary>
        /// Returns null when the lock times out. An empty list throws, so GetSendMessage checks
        /// Count first.
        /// </summary>
        protected byte[] GetSndMsgQue(int nTimeout = 10)
        {
            byte[] tSndMessage = null;
            bool bLocked = false;

            try
            {
                bLocked = Monitor.TryEnter(_lockSndMessage, nTimeout);
                if (bLocked)
                {
                    tSndMessage = _lstSndMessage[0];
                    _lstSndMessage.Remove(tSndMessage);
                }
            }

            finally
            {
                if (bLocked)
                {
                    Monitor.Exit(_lockSndMessage);
                }
            }


            return tSndMessage;
        }



        /// <summary>
        /// Accepted messages are collected and removed afterwards because a List cannot be changed
        /// while it is being enumerated; rejected messages stay queued for GetRcvMessage.
        /// </summary>
        protected bool PostReceiveMessage()
        {
            bool bRcvMessage = false;

            List<byte[]> tDelete = new List<byte[]>();

            foreach (byte[] tMessage in _lstRcvMessage)
            {
                if (ProcessReceiveMessage(tMessage))
                {
                    bRcvMessage = true;
                    tDelete.Add(tMessage);
                }
            }

            foreach (byte[] tMessage in tDelete)
            {
                _lstRcvMessage.Remove(tMessage);
            }

            return bRcvMessage;
        }


        /// <summary>
        /// Sends a one-byte reply: a positive code (a message length) becomes ACK, and each
        /// negative constant becomes its control byte.
        /// </summary>
        protected virtual bool SendAnswer(int nAnsCode)
        {
            byte[] tAnswer = new byte[1];

            if (nAnsCode > 0)
            {
                nAnsCode = c_RcvAnswerCode_ACK;
            }

            switch (nAnsCode)
            {
                case c_RcvAnswerCode_ACK:
                    tAnswer[0] = c_ASCII_ACK;
                    break;
                case c_RcvAnswerCode_NAK:
                    tAnswer[0] = c_ASCII_NAK;
                    break;
                case c_RcvAnswerCode_ENQ:
                    tAnswer[0] = c_ASCII_ENQ;
                    break;
                case c_RcvAnswerCode_EOT:
                    tAnswer[0] = c_ASCII_EOT;
                    break;
                default:
                    tAnswer[0] = 0;
                    break;
            }

            bool bSendResult = false;

            // A zero byte marks that there is nothing to send, so 0 or an unknown code produces no
            // output.
            if (tAnswer[0] != 0)
            {
                bSendResult = ProcessSendAnswer(tAnswer);
            }
            return bSendResult;
        }

        /// <summary>
        /// Null or empty messages send nothing. MakeSendData both returns and stores the frame, so
        /// SendRetryMessage repeats exactly this frame.
        /// </summary>
        protected bool SendMessage(byte[] tMessage)
        {
            if ((tMessage == null) || (tMessage.Length == 0))
            {
                return false;
            }

            byte[] tSendData = MakeSendData(tMessage);

            return ProcessSendAnswer(tSendData);
        }

        protected bool SendRetryMessage()
        {
            // Nothing is resent before a frame has been built.
            if ((_tSendData == null) || (_tSendData.Length == 0))
            {
                return false;
            }

            return ProcessSendAnswer(_tSendData);
        }

        /// <summary>
        /// Copies the first nLength bytes so the working buffer can be reused. A null array, a
        /// too-short array or a zero length is rejected.
        /// </summary>
        protected bool SetReceiveMessage(byte[] tMessage, int nLength)
        {
            if ((tMessage == null) ||
                (tMessage.Length < nLength) ||
                (nLength == 0))
            {
                return false;
            }

            byte[] tRcvMessage = new byte[nLength];
            Array.Copy(tMessage, tRcvMessage, nLength);

            return SetRcvMsgQue(tRcvMessage, 10);
        }


        protected virtual byte[] GetReceiveMessage()
        {
            if (_lstRcvMessage.Count == 0)
            {
                return null;
            }
            return GetRcvMsgQue(10);
        }

        /// <summary>
        /// The same copy rule applies to the send queue, so the caller's array is not kept.
        /// </summary>
        protected bool SetSendMessage(byte[] tMessage, int nLength)
        {
            if ((tMessage == null) ||
                (tMessage.Length < nLength) ||
                (nLength == 0))
            {
                return false;
            }

            byte[] tSendMessage = new byte[nLength];
            Array.Copy(tMessage, tSendMessage, nLength);

            return SetSndMsgQue(tSendMessage, 10);
        }


        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        protected byte[] GetSendMessage()
        {
            if (_lstSndMessage.Count == 0)
            {
                return null;
            }
            return GetSndMsgQue(10);
        }

        protected virtual byte[] MakeSendData(byte[] tSndMessage)
        {
            // The frame is kept in _tSendData so SendRetryMessage can resend it unchanged after a
            // NAK or timeout.
            _tSendData = new byte[tSndMessage.Length + 3];
            int nIdx = 0;

            _tSendData[nIdx++] = c_ASCII_STX;
            // The frame is STX, payload, ETX, BCC, where BCC is the XOR of the payload and ETX,
            // with STX left out. {0x01, 0x02} becomes STX 01 02 ETX followed by 0x03 ^ ETX.
            byte ucBcc = 0;

            foreach (var ucData in tSndMessage)
            {
                _tSendData[nIdx++] = ucData;
                ucBcc ^= ucData;
            }

            _tSendData[nIdx++] = c_ASCII_ETX;
            ucBcc ^= c_ASCII_ETX;
            _tSendData[nIdx++] = ucBcc;

            Array.Resize(ref _tSendData, nIdx);
            return _tSendData;
        }

        // 수신 처리
        protected virtual int nProcessReceive(byte ucData)
        {
            // Control codes are raw bytes in this form, so a payload byte equal to STX, ETX, ENQ
            // or EOT is read as that code.
            int nAnswer = 0;

            //Basic Mode의 Client/Host 들은 실제 동작에서는 차이 없음. 필요에 따라서 확장해서 사용.
            switch (_protocolStatus)
            {
                case BasicProtocolStatus.BASIC_PS_IDLE:

                    if (ucData == c_ASCII_ENQ)
                    {
                        //WUP-BASIC-MODE-3.2.3.2.1. STX 수신을 기다리는 상태로 전환.
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);

                        // SVP-BASIC-MODE-3.2.3.1.5.5. STX 대기 상태로 전환 후, yASNWP-BASIC-MODE-3.2.3.1.5. 송신 요구(ENQ)에 대하여, 긍정적인 응답(ACK)을 송신한다.
                        nAnswer = c_RcvAnswerCode_ACK;

                        _nRetryCounter = 0;
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_STX:
                    if (ucData == c_ASCII_STX)
                    {
                        //WUP-BASIC-MODE-3.2.3.2.2. STX에 대한 적절한 처리방법을 구현해야만 합니다.
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_DATA, 10);
                        _nRcvMessageIndex = 0;
                        _ucCheckCode = 0;
                    }
                    else if (ucData == c_ASCII_ENQ)
                    {
                        //WUP-BASIC-MODE-3.2.3.2.3	통신 오염 시 패킷을 버리고 재송신 요구에 긍정적인 응답(ACK)을 송신해야 합니다.
                        nAnswer = c_RcvAnswerCode_ACK;
                        _nRetryCounter = 0;
                    }
                    else if (ucData == c_ASCII_ETX)
                    {
                        // An ETX with no open frame is refused with NAK.
                        nAnswer = c_RcvAnswerCode_NAK;
                    }
                    else if (ucData == c_ASCII_EOT)
                    {
                        // The peer ended its turn. If messages are queued this side bids at once
                        // with ENQ; otherwise it returns to idle.
                        if (_lstSndMessage.Count == 0)
                        {
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        }
                        else
                        {
                            nAnswer = c_RcvAnswerCode_ENQ;
                            SetStatus(BasicProtocolStatus.BASIC_PS_SND_ENQACK, 10);
                        }
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_DATA:
                    if (ucData == c_ASCII_ETX)
                    {
                        //WUP-BASIC-MODE-3.2.3.2.4	ETX에 대한 적절한 처리방법
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_BCC, 10);

                    }
                    else if (ucData == c_ASCII_STX)
                    {
                        // An STX inside a frame restarts it and discards what was collected.
                        _nRcvMessageIndex = 0;
                        _ucCheckCode = 0;
                    }
                    else if (ucData == c_ASCII_ENQ)
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                        //WUP-BASIC-MODE-3.2.3.2.3. 통신 오염 시 패킷을 버리고 재송신 요구에 긍정적인 응답(ACK) 송신.
                        nAnswer = c_RcvAnswerCode_ACK;
                        _nRetryCounter = 0;
                    }
                    else if (ucData == c_ASCII_EOT)
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                    }
                    else if (_nRcvMessageIndex >= c_MessageBuffMax)
                    {
                        // Once 4096 bytes are stored the frame is dropped with NAK and the
                        // receiver waits for a new STX.
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                        nAnswer = c_RcvAnswerCode_NAK;
                    }
                    else
                    {
                        _tRcvMessage[_nRcvMessageIndex++] = ucData;
                    }
                    // Every byte in this state but a restarting STX, including ETX, goes into the
                    // check code, which matches the sender's BCC covering payload and ETX.
                    if (ucData != c_ASCII_STX)
                    {
                        _ucCheckCode ^= ucData;
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_BCC:
                    // A match returns the payload length, which ProcessReceiveData copies out and
                    // answers with ACK. An empty payload returns 0, so nothing is delivered or
                    // answered.
                    if (ucData == _ucCheckCode)
                    {
                        nAnswer = _nRcvMessageIndex;
                    }
                    else
                    {
                        nAnswer = c_RcvAnswerCode_NAK;
                    }
                    // After a frame, the receiver waits for the next STX or for EOT within the
                    // same session.
                    SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                    break;

                default:
                    // Unknown states reset to idle.
                    SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                    break;
            }

            return nAnswer;
        }

        // 송신 처리
        protected virtual int nProcessSend(byte ucData)
        {
            int nAnswer = 0;

            switch (_protocolStatus)
            {
                case BasicProtocolStatus.BASIC_PS_SND_ENQACK:
                    // WUP - BASIC - MODE - 3.2.3.1.5.3.긍정적인 응답(ACK)
                    if (ucData == c_ASCII_ACK)
                    {
                        // The peer accepted the bid: the oldest message is framed and sent, and
                        // the state moves on to wait for its ACK.
                        byte[] tSndData = GetSendMessage();
                        SendMessage(tSndData);

                        SetStatus(BasicProtocolStatus.BASIC_PS_SND_MSGACK, 10);
                        _nRetryCounter = 0;
                    }
                    // WUP - BASIC - MODE - 3.2.3.1.5.4.부정적 응답(NAK)
                    else if (ucData == c_ASCII_NAK)
                    {
                        // The first three NAKs each repeat ENQ; the fourth gives up with EOT.
                        _nRetryCounter++;
                        if (_nRetryCounter <= c_RetryMax)
                        {
                            nAnswer = c_RcvAnswerCode_ENQ;	// 송신 요구.
                        }
                        else
                        {
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                            nAnswer = c_RcvAnswerCode_EOT;
                        }
                    }
                    // WUP - BASIC - MODE - 3.2.3.1.5.5.Client는 강제의 통신 개시(ENQ)에 응답하여 Setting 을 구현 필수.
                    else if ((ucData == c_ASCII_ENQ) && (_protocolMode != BasicProtocolMode.BASIC_MODE_HOST))
                    {
                        // 3.2.3.1.5.5. STX 대기 상태로 전환 후, 3.2.3.1.5. 송신 요구(ENQ)에 대하여, 긍정적인 응답(ACK)을 송신한다.
                        SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                        // Only a client yields to the peer's ENQ, switching to receive and
                        // acknowledging it.
                        nAnswer = c_RcvAnswerCode_ACK;
                        _nRetryCounter = 0;
                    }

                    break;

                case BasicProtocolStatus.BASIC_PS_SND_MSGACK:
                    // WUP-BASIC-MODE-3.2.3.1.5.3.긍정적인 응답(ACK)
                    if (ucData == c_ASCII_ACK)
                    {
                        //큐에 남은게 뭔가 있으면
                        if (_lstSndMessage.Count > 0)
                        {
                            // Further queued messages follow in the same session without a new
                            // bid.
                            byte[] tSndData = GetSendMessage();
                            SendMessage(tSndData);
                            _nRetryCounter = 0;
                        }
                        else
                        {
                            // The queue is empty, so EOT ends the session.
                            nAnswer = c_RcvAnswerCode_EOT;
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        }
                    }
                    // WUP-BASIC-MODE-3.2.3.1.5.4.부정적 응답(NAK)
                    else if (ucData == c_ASCII_NAK)
                    {
                        // The first three NAKs each resend the stored frame; the fourth ends the
                        // session with EOT.
                        _nRetryCounter++;
                        if (_nRetryCounter <= c_RetryMax)
                        {
                            // WUP-BASIC-MODE-3.2.3.1.5.4.부정적 응답(NAK)
                            SendRetryMessage();
                        }
                        else
                        {
                            nAnswer = c_RcvAnswerCode_EOT;
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        }
                    }
                    // WUP-BASIC-MODE-3.2.3.1.5.3. 긍정적인 응답(ACK)
                    else if (ucData == c_ASCII_EOT)
                    {
                        SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                    }
                    break;

                default:
                    break;
            }

            return nAnswer;
        }

        /// <summary>
        /// True while at least one received message is still queued.
        /// </summary>
        public bool bIsRcvMessage()
        {
            if (_lstRcvMessage.Count <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dequeues the oldest message, or returns null when there is none; subclasses may decode
        /// it here, as the hex variant does.
        /// </summary>
        public byte[] GetRcvMessage()
        {
            return GetReceiveMessage();
        }
    }
}
