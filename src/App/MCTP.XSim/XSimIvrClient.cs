/*
 * Implements the socket client for the simulated server as a WinForms Control, whose handle lets
 * socket callbacks move work onto the UI thread with Invoke. Incoming lines are split on newline
 * and parsed into ResultTagValues. The reply to sequence number 1 is the sign-on answer and goes
 * to OnParseSignonResult; every other line goes to ReceivedValues. XSimIvrClient adds sign-on
 * parsing into an account list and per-broker order-number counters, which AllocOrdKey advances.
 * Connect must come first: without a stream, CreateMessageBuilder returns null and SendCmd returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace XSim
{
    public delegate void ConnectErrorEventHandler(XSimClient sender, string errmsg);
    public delegate void IvrClientSignonResultHandler(XSimIvrClient sender, IvrClientSignonResultArgs e);
    public delegate void ResultEventHandler(XSimClient sender, ResultTagValues values);

    /// <summary>
    /// Holds either the account list or the error text, never both. IsSuccess is derived from the
    /// error text being empty.
    /// </summary>
    public class IvrClientSignonResultArgs
    {
        string IvacNos_;
        string ErrMsg_;
        public IvrClientSignonResultArgs(bool isSuccess, string result)
        {
            if (isSuccess)
            {
                IvacNos_ = result;
            }
            else
            {
                ErrMsg_ = result;
            }
        }

        /// <summary>
        /// 是否連線成功
        /// </summary>
        public bool IsSuccess
        {
            get { return string.IsNullOrEmpty(ErrMsg_); }
        }

        /// <summary>
        /// 錯誤訊息
        /// </summary>
        public string ErrMsg
        {
            get { return ErrMsg_; }
        }

        /// <summary>
        /// 如果連線成功, 可以取得帳號 (以逗號分隔)
        /// </summary>
        public string IvacNos
        {
            get { return IvacNos_; }
        }
    }

    public class XSimClient : global::System.Windows.Forms.Control
    {
        private byte[] ReadBuffer_ = new byte[32 * 1024];
        /// <summary>
        /// The decoder keeps the bytes of an incomplete multibyte character between reads.
        /// ReadChars_ is sized for the most characters 32 KB can decode to, so one read always
        /// fits.
        /// </summary>
        private System.Text.Decoder ReadDecoder_ = System.Text.Encoding.Default.GetDecoder();
        private char[] ReadChars_ = new char[System.Text.Encoding.Default.GetMaxCharCount(32 * 1024)];
        /// <summary>
        /// Sends an 'H' heartbeat every 30 seconds once a command has been sent; it is stopped by
        /// Disconnect.
        /// </summary>
        System.Windows.Forms.Timer HeartbeatTimer_ = new System.Windows.Forms.Timer();

        /// <summary>
        /// event 連線錯誤事件 void ConnectError(XSimClient sender, String 錯誤訊息)
        /// void OnConnectError(...)
        /// </summary>
        public event ConnectErrorEventHandler ConnectError;

        /// <summary>
        /// event 解析登入回報 void OnParseSignonResult(...)
        /// </summary>
        public event ResultEventHandler ParseSignonResult;

        /// <summary>
        /// event 接收變量值 void OnReceivedValues(...)
        /// </summary>
        public event ResultEventHandler ReceivedValues;

        string ApiLogPath_;
        public string ApiLogPath
        {
            get { return ApiLogPath_; }
        }

        protected virtual void OnParseSignonResult(ResultTagValues values)
        {
            if (ParseSignonResult != null)
                ParseSignonResult(this, values);
        }

        protected virtual void OnReceivedValues(ResultTagValues values)
        {
            if (ReceivedValues != null)
                ReceivedValues(this, values);
        }


        public XSimClient()
        {
            // The handle has to exist before any socket callback calls Invoke, which needs a
            // window handle.
            CreateHandle();

            HeartbeatTimer_.Tick += new System.EventHandler(HeartbeatTimer_Tick);
            HeartbeatTimer_.Interval = 30 * 1000;
        }

        protected override void Dispose(bool disposing)
        {
            Disconnect();

            if (HeartbeatTimer_ != null)
            {
                HeartbeatTimer_.Dispose();
                HeartbeatTimer_ = null;
            }

            base.Dispose(disposing);
        }

        #region ## 連線方法 ##
        System.Net.Sockets.TcpClient TcpClient_;
        System.Net.Sockets.NetworkStream TcpStream_;
        /// <summary>
        /// ReadString_ holds text after the last newline until the rest of that line arrives.
        /// MsgSeqNo_ numbers outgoing messages and restarts for each connection.
        /// </summary>
        string ReadString_;
        uint MsgSeqNo_;
        
        string UserID_;
        string PassWD_;
        string XSimMgrName_;

        /// <summary>
        /// Starts an asynchronous connect after closing any earlier socket. The credentials are
        /// kept for the sign-on message sent from the callback.
        /// </summary>
        public void Connect(string apiLogPath, string host, int port, string userid, string passwd, string xsimMgrName)
        {
            ApiLogPath_ = apiLogPath;

            Disconnect();

            UserID_ = userid;
            PassWD_ = passwd;
            XSimMgrName_ = xsimMgrName;

            TcpClient_ = new System.Net.Sockets.TcpClient();
            TcpClient_.NoDelay = true;
            TcpClient_.BeginConnect(host, port, OnConnectCallback, TcpClient_);
        }

        public void Disconnect()
        {
            if (HeartbeatTimer_ != null)
                HeartbeatTimer_.Stop();

            if (TcpClient_ == null)
                return;

            // Clearing the fields before closing makes callbacks of the closed socket fail their
            // AsyncState checks and return without effect.
            TcpStream_ = null;
            TcpClient_.Close();
            TcpClient_ = null;
        }

        void OnConnectCallback(IAsyncResult ar)
        {
            // After a reconnect replaces TcpClient_, a late callback from the old client is
            // dropped here.
            if (ar.AsyncState != TcpClient_)
            {
                return;
            }

            try
            {
                TcpClient_.EndConnect(ar);
                TcpStream_ = TcpClient_.GetStream();
                ReadString_ = string.Empty;
                ReadDecoder_.Reset();
                // The counter restarts so the sign-on message gets SeqNo 1, which ParseRead uses
                // to recognise its reply.
                MsgSeqNo_ = 0;

                // Reading begins before the sign-on is sent, so its reply is taken up by the read
                // loop.
                BeginRead();

                MessageBuilder mb = new MessageBuilder(MsgSeqNo_ = MsgSeqNo_ + 1, "s");
                mb.Append(string.Format("UID={0}", UserID_));
                mb.Append(string.Format("PWD={0}", PassWD_));
                mb.Append(string.Format("Mgr={0}", XSimMgrName_));
                SendCmd(mb);
               
            }
            catch (Exception ex)
            {
                // Connect failures are raised on the UI thread through OnConnectError.
                Invoke((MethodInvoker)delegate { OnConnectError(string.Format("連線失敗: {0}", ex.Message)); });
            }
        }

        protected virtual void OnConnectError(string errmsg)
        {
            if (ConnectError != null)
                ConnectError(this, errmsg);
        }

        void ParseRead(string rdstr)
        {

            ResultTagValues rtv = new ResultTagValues();
            rtv.Parse(rdstr);

            // The number 1 matches the sign-on message sent first in OnConnectCallback.
            if (rtv.SrcSeqNo_ == 1) // Login
                OnParseSignonResult(rtv);
            else
                OnReceivedValues(rtv);

        }

        void BeginRead()
        {
            if (TcpStream_ == null)
                return;

            TcpStream_.BeginRead(ReadBuffer_, 0, ReadBuffer_.Length, OnReadCallback, TcpStream_);
        }

        void OnReadCallback(IAsyncResult ar)
        {
            if (ar.AsyncState != TcpStream_)
                return;

            string errmsg;
            try
            {
                int rdcnt = TcpStream_.EndRead(ar);
                // A zero-byte read means the peer closed the stream, which ends the read loop with
                // an error.
                if (rdcnt <= 0)
                {
                    errmsg = "連線中斷!";
                }
                else
                {
                    ReadString_ += new string(ReadChars_, 0, ReadDecoder_.GetChars(ReadBuffer_, 0, rdcnt, ReadChars_, 0));
                    if (!this.IsDisposed)
                    {
                        // Complete lines are cut at '\n' and parsed on the UI thread, while a
                        // trailing partial line stays buffered: "A\nB" parses "A" and keeps "B".
                        Invoke((MethodInvoker)delegate
                        {
                            while (true)
                            {
                                int delimiter = ReadString_.IndexOf('\n');
                                if (delimiter < 0)
                                    break;
                                string rdstr = ReadString_.Substring(0, delimiter);
                                ReadString_ = ReadString_.Substring(delimiter + 1);
                                ParseRead(rdstr);
                            }
                        });

                    }

                    // The next read is started only after this chunk is handed off; the error
                    // paths below start none.
                    BeginRead();
                    return;
                }
            }
            catch (Exception ex)
            {
                errmsg = string.Format("斷線: {0}", ex.Message);
            }

            // Errors raise ConnectError directly on the UI thread, unless the control is already
            // disposed.
            if (!this.IsDisposed)
                Invoke((MethodInvoker)delegate
                    {
                        if(ConnectError != null)
                            ConnectError(this, errmsg);
                    });
        }
        #endregion

        #region ## 送出命令方法 ##

        public MessageBuilder CreateMessageBuilder(string cmd)
        {
            if (TcpStream_ == null)
            {
                return null;
            }
            // Each builder takes the next sequence number even if it is never sent.
            return new MessageBuilder(MsgSeqNo_ = MsgSeqNo_ + 1, cmd); 
        }

        public bool SendCmd(MessageBuilder sb)
        {
            if (TcpStream_ == null)
            {
                return false;
            }

            byte[] buf = sb.ToSendBytes();
            try
            {
                // BeginWrite has no callback, so true only means the write was started. The
                // heartbeat timer is started on the UI thread, marshalled there when called from
                // another thread.
                TcpStream_.BeginWrite(buf, 0, buf.Length, null, null);

                if (InvokeRequired)
                {
                    Invoke((MethodInvoker)delegate { HeartbeatTimer_.Start(); });
                }
                else
                {
                    HeartbeatTimer_.Start();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        void HeartbeatTimer_Tick(object sender, EventArgs e)
        {
            MessageBuilder sb = CreateMessageBuilder("H"); // Cmd=H
            if (sb != null)
                SendCmd(sb);
        }
        #endregion

    }

    public class XSimIvrClient : XSimClient
    {
        /// <summary>
        /// Maps a broker ID to the characters of its last order number. AllocOrdKey changes the
        /// array in place, so each call continues from the previous key.
        /// </summary>
        SortedList<string, char[]> OrdNos_ = new SortedList<string, char[]>();

        /// <summary>
        /// event 登入回報 void OnSignonResult(XSimIvrClient sender, IvrClientSignonResultArgs 登入結果)
        /// </summary>
        public event IvrClientSignonResultHandler SignonResult;

        protected virtual void OnSignonResult(IvrClientSignonResultArgs e)
        {
            if (SignonResult != null)
                SignonResult(this, e);
        }
        protected override void OnParseSignonResult(ResultTagValues values)
        {
            if(!values.IsSuccess)
            {
                // 登入失敗
                OnSignonResult(new IvrClientSignonResultArgs(false, string.Format("登入失敗({0}): {1}", values.ErrCode_, values.ErrText_)));
                return;
            }

            try
            {

                Parse_SignonResult(values);

            }
            catch (Exception ex)
            {
                OnSignonResult(new IvrClientSignonResultArgs(false,"登入結果無法解析: " + ex.Message));
            }
        }

        /// <summary>
        /// OrdNos is a comma list split at each entry's first '-' into broker ID and starting
        /// number; entries with no '-' or an empty broker ID are skipped. A repeated broker ID
        /// makes SortedList.Add throw, which OnParseSignonResult reports as an unparsable result.
        /// Sign-on fails without at least one counter and a non-empty IvacNos.
        /// </summary>
        void Parse_SignonResult(ResultTagValues values)
        {
            string ordnos;
            values.TryGetValue("OrdNos", out ordnos);
            OrdNos_.Clear();
            if (!string.IsNullOrEmpty(ordnos))
            {
                string[] vs = ordnos.Split(',');
                foreach(string v in vs)
                {
                    int i = v.IndexOf('-');
                    if (i > 0)
                    {
                        OrdNos_.Add(v.Substring(0, i), v.Substring(i + 1).ToCharArray());
                    }
                }
            }
            if(OrdNos_.Count <=0)
            {
                OnSignonResult(new IvrClientSignonResultArgs(false, "登入失敗: 沒有可用委託號!"));
                return;
            }

            string ivacNos;
            values.TryGetValue("IvacNos", out ivacNos);
            if(string.IsNullOrEmpty(ivacNos))
            {
                OnSignonResult(new IvrClientSignonResultArgs(false, "登入失敗: 沒有可用帳號!"));
                return;
            }

            OnSignonResult(new IvrClientSignonResultArgs(true, ivacNos));
        }

        /// <summary>
        /// Advances the counter over 0-9, A-Z, a-z from the last character, carrying left: '9'
        /// becomes 'A', 'Z' becomes 'a', and 'z' wraps to '0' and carries. "0Az" yields "0B0", and
        /// if every character carries they all become '0'. Returns null for an unknown broker.
        /// </summary>
        public string AllocOrdKey(string brkid)
        {
            char[] ordNos;
            if(!OrdNos_.TryGetValue(brkid, out ordNos))
            {
                return null;
            }

            int i = ordNos.Length;
            while(i> 0)
            {
                char ch = (char)(ordNos[--i] + 1);
                if(ch > 'z')
                {
                    ordNos[i] = '0';
                    continue;
                }
                if(ch > 'Z' && ch < 'a')
                {
                    ch = 'a';
                }
                else if(ch > '9' && ch < 'A')
                {
                    ch = 'A';
                }
                ordNos[i] = ch;
                break;

            }
            return new string(ordNos);
        }
    }
}
