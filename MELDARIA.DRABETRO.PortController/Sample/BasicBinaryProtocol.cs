/*
 * Implements a transparent form of the basic link protocol in which every control code travels as
 * DLE followed by that code, so payload bytes of any value can be carried. Outgoing frames are DLE
 * STX, then the payload with each DLE doubled, then DLE ETX and an XOR check byte; replies such as
 * ACK are also sent as two-byte DLE pairs. The _bRcvDLE flag remembers that the previous byte was
 * a DLE, and both nProcessReceive and nProcessSend read it to tell control codes from data.
 * Queues, timers, retry counting and message delivery come from BasicProtocol, which routes each
 * incoming byte to one of the two methods by state.
 */
using System;

namespace MELDARIA.DRABETRO.PortController.Sample
{

    public class BasicBinaryProtocol : BasicProtocol
    {
        /// <summary>
        /// True after a DLE has been seen and before the byte that follows it has been read. Shared
        /// by the receive and send state machines and cleared once that next byte is interpreted.
        /// </summary>
        protected bool _bRcvDLE;

        public BasicBinaryProtocol(BasicProtocolMode eMode)
            : base(eMode)
        {
            _bRcvDLE = false;
        }

        /// <summary>
        /// Turns an answer code into DLE plus a control byte. Positive codes are completed message
        /// lengths and become ACK; zero or an unknown code sends nothing and returns false.
        /// </summary>
        protected override bool SendAnswer(int nAnsCode)
        {
            byte[] tAnswer = new byte[2];
            int nIdx = 0;

            tAnswer[nIdx++] = c_ASCII_DLE;

            if (nAnsCode > 0)
            {
                nAnsCode = c_RcvAnswerCode_ACK;
            }

            switch (nAnsCode)
            {
                case c_RcvAnswerCode_ACK:
                    tAnswer[nIdx++] = c_ASCII_ACK;
                    break;
                case c_RcvAnswerCode_NAK:
                    tAnswer[nIdx++] = c_ASCII_NAK;
                    break;
                case c_RcvAnswerCode_ENQ:
                    tAnswer[nIdx++] = c_ASCII_ENQ;
                    break;
                case c_RcvAnswerCode_EOT:
                    tAnswer[nIdx++] = c_ASCII_EOT;
                    break;
                default:
                    nAnsCode = 0;
                    break;
            }

            bool bSendResult = false;
            if (nAnsCode != 0)
            {
                bSendResult = ProcessSendAnswer(tAnswer);
            }
            return bSendResult;

        }

        protected override byte[] MakeSendData(byte[] tSndMessage)
        {
            // Room for every payload byte doubled, plus DLE STX, DLE ETX and BCC.
            _tSendData = new byte[tSndMessage.Length * 2 + 5];
            int nIdx = 0;

            _tSendData[nIdx++] = c_ASCII_DLE;
            _tSendData[nIdx++] = c_ASCII_STX;

            byte ucBcc = 0;
            // The BCC XORs each payload byte once, even a doubled DLE, and then ETX; the DLE STX
            // and DLE ETX bytes are left out, which matches what the receiver accumulates. Payload
            // A, DLE, B goes out as DLE STX A DLE DLE B DLE ETX followed by A^DLE^B^ETX.
            foreach (var ucData in tSndMessage)
            {
                _tSendData[nIdx++] = ucData;
                if (ucData == c_ASCII_DLE)
                {
                    _tSendData[nIdx++] = ucData;
                }
                ucBcc ^= ucData;
            }

            _tSendData[nIdx++] = c_ASCII_DLE;
            _tSendData[nIdx++] = c_ASCII_ETX;
            ucBcc ^= c_ASCII_ETX;
            _tSendData[nIdx++] = ucBcc;

            // Trims the worst-case buffer to the bytes used. The frame stays in _tSendData so
            // SendRetryMessage can resend it.
            Array.Resize(ref _tSendData, nIdx);
            return _tSendData;
        }


        //수신 처리
        protected override int nProcessReceive(byte ucData)
        {
            // Set when this byte is payload: either a plain byte, or the second DLE of an escaped
            // pair.
            bool bInData = false;
            int nAnswer = 0;

            //Basic Mode의 Client/Host 들은 실제 동작에서는 차이 없음. 필요에 따라서 확장해서 사용.
            switch (_protocolStatus)
            {
                case BasicProtocolStatus.BASIC_PS_IDLE:
                    // In idle only the pair DLE ENQ starts a reception; any other byte after a DLE
                    // just clears the flag.
                    if (_bRcvDLE == true)
                    {
                        if (ucData == c_ASCII_ENQ)
                        {
                            //WUP-BASIC-MODE-3.2.3.2.1. STX 수신을 기다리는 상태로 전환.
                            SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);

                            // The bid is answered with ACK, and the retry count is reset so
                            // receive timeouts start again from the full allowance.
                            nAnswer = c_RcvAnswerCode_ACK;
                            _nRetryCounter = 0;
                        }
                        _bRcvDLE = false;
                    }
                    else if (ucData == c_ASCII_DLE)
                    {
                        _bRcvDLE = true;
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_STX:
                    // While waiting for a frame start, bytes outside a DLE pair are ignored.
                    if (_bRcvDLE == true)
                    {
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
                            // A DLE ETX with no open frame is refused with NAK.
                            nAnswer = c_RcvAnswerCode_NAK;
                        }
                        else if (ucData == c_ASCII_EOT)
                        {
                            // The peer ended its turn. If messages are waiting, this side bids at
                            // once with ENQ and waits for ACK; otherwise it returns to idle.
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
                        _bRcvDLE = false;
                    }
                    else if (ucData == c_ASCII_DLE)
                    {
                        _bRcvDLE = true;
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_DATA:
                    if (_bRcvDLE == true)
                    {
                        // Check ETX
                        if (ucData == c_ASCII_ETX)
                        {
                            // WUP-BASIC-MODE-3.2.3.2.4
                            SetStatus(BasicProtocolStatus.BASIC_PS_RCV_BCC, 10);
                            // ETX is folded into the check code because the sender's BCC includes
                            // it.
                            _ucCheckCode ^= ucData;
                        }
                        // Check DLE in data
                        else if (ucData == c_ASCII_DLE)
                        {
                            // DLE DLE stands for one literal DLE in the payload; only the second
                            // byte is stored and XORed.
                            bInData = true;
                        }
                        // Check STX
                        else if (ucData == c_ASCII_STX)
                        {
                            // DLE STX inside a frame restarts it and discards what was collected.
                            _nRcvMessageIndex = 0;
                            _ucCheckCode = 0;
                        }
                        else if (ucData == c_ASCII_ENQ)
                        {
                            SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);

                            // A repeated enquiry abandons the partial frame and is acknowledged
                            // again.
                            nAnswer = c_RcvAnswerCode_ACK;
                            _nRetryCounter = 0;
                        }
                        else if (ucData == c_ASCII_EOT)
                        {
                            // DLE EOT in the middle of a frame drops the frame and returns to
                            // idle.
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        }

                        _bRcvDLE = false;
                    }
                    else if (ucData == c_ASCII_DLE)
                    {
                        _bRcvDLE = true;

                    }
                    else
                    {
                        bInData = true;
                    }

                    if (bInData == true)
                    {
                        // Once 4096 bytes are stored the frame is dropped with NAK, and the
                        // receiver goes back to waiting for DLE STX.
                        if (_nRcvMessageIndex >= c_MessageBuffMax)
                        {
                            SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                            nAnswer = c_RcvAnswerCode_NAK;
                        }
                        else
                        {
                            _tRcvMessage[_nRcvMessageIndex++] = ucData;
                            _ucCheckCode ^= ucData;
                        }
                    }

                    break;

                case BasicProtocolStatus.BASIC_PS_RCV_BCC:
                    // The check byte is compared raw, with no DLE handling, because the sender
                    // does not escape it. A match returns the payload length, which BasicProtocol
                    // copies out and answers with ACK; an empty payload returns 0, so nothing is
                    // delivered or answered.
                    if (ucData == _ucCheckCode)
                    {
                        nAnswer = _nRcvMessageIndex;
                    }
                    else
                    {
                        nAnswer = c_RcvAnswerCode_NAK;
                    }
                    // Either way, the receiver then waits in the same session for the next DLE STX
                    // or DLE EOT.
                    SetStatus(BasicProtocolStatus.BASIC_PS_RCV_STX, 10);
                    break;

                default:
                    SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                    break;
            }

            return nAnswer;
        }

        // 송신 처리
        protected override int nProcessSend(byte ucData)
        {
            int nAnswer = 0;

            switch (_protocolStatus)
            {
                case BasicProtocolStatus.BASIC_PS_SND_ENQACK:
                    // A DLE only sets the flag. The next non-DLE byte is treated as a reply
                    // whether or not a DLE came before it.
                    if (ucData == c_ASCII_DLE)
                    {
                        _bRcvDLE = true;
                    }
                    else
                    {
                        // WUP - BASIC - MODE - 3.2.3.1.5.3.긍정적인 응답(ACK)
                        if (ucData == c_ASCII_ACK)
                        {
                            // The peer accepted the bid: the oldest queued message is dequeued,
                            // framed and sent, and the state moves on to wait for its
                            // acknowledgement.
                            byte[] tSndData = GetSendMessage();
                            SendMessage(tSndData);
                            SetStatus(BasicProtocolStatus.BASIC_PS_SND_MSGACK, 10);
                            _nRetryCounter = 0;
                        }
                        // WUP - BASIC - MODE - 3.2.3.1.5.4.부정적 응답(NAK)
                        else if (ucData == c_ASCII_NAK)
                        {
                            // With c_RetryMax at 3, the first three NAKs each send ENQ again; the
                            // fourth gives up with EOT and returns to idle.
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
                            // Reached only for a peer ENQ when this side is not the host. A client
                            // that is bidding yields, switches to receiving and acknowledges; a
                            // host ignores it and keeps waiting for its own reply.
                            nAnswer = c_RcvAnswerCode_ACK;
                            _nRetryCounter = 0;
                        }
                        // The flag is cleared after every reply byte so that an earlier DLE cannot
                        // affect the next reply.
                        _bRcvDLE = false;
                    }
                    break;

                case BasicProtocolStatus.BASIC_PS_SND_MSGACK:
                    if (ucData == c_ASCII_DLE)
                    {
                        _bRcvDLE = true;
                    }
                    else {
                        // WUP-BASIC-MODE-3.2.3.1.5.3.긍정적인 응답(ACK)
                        if (ucData == c_ASCII_ACK)
                        {
                            //큐에 남은게 뭔가 있으면
                            if (_lstSndMessage.Count > 0)
                            {
                                // Another queued message goes out in the same session without a
                                // new ENQ.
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
                            // On NAK the identical frame kept in _tSendData is resent, up to three
                            // times, before the session ends with EOT.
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
                            // The peer ended the session.
                            SetStatus(BasicProtocolStatus.BASIC_PS_IDLE, 10);
                        }
                        _bRcvDLE = false;
                    }
                    break;
            }

            return nAnswer;
        }
    }
}
