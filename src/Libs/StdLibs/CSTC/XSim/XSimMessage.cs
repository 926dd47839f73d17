/*
 * Defines the line format shared with the simulated server: key=value fields separated by \x01,
 * one message per line, encoded with the system default code page. MessageBuilder writes requests
 * starting with SeqNo and Cmd. ResultTagValues parses a reply and extracts SrcSeqNo and the error
 * fields from it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace XSim
{

    public class ResultTagValues : SortedList<string, string>
    {
        public string OrigRdStr_;
        /// <summary>
        /// SrcSeqNo_ stays 0 when the tag is missing or is not an unsigned integer, which routes
        /// the line as unsolicited.
        /// </summary>
        public UInt32 SrcSeqNo_;

        public string ErrCode_;
        public string ErrText_;

        /// <summary>
        /// A reply counts as failed only when it carries a non-empty ErrCode.
        /// </summary>
        public bool IsSuccess
        {
            get { return string.IsNullOrEmpty(ErrCode_); }
        }

        /// <summary>
        /// Clears earlier entries, skips fields without '=' and trims keys and values; a repeated
        /// key makes Add throw ArgumentException. ErrText is read only when ErrCode is present.
        /// </summary>
        public void Parse(string rdstr)
        {
            OrigRdStr_ = rdstr;

            string[] vs = rdstr.Split('\x001');
            Clear();

            foreach(string value in vs)
            {
                int i = value.IndexOf('=');
                if (i < 0)
                    continue;

                string key = value.Substring(0, i).Trim();
                Add(key, value.Substring(i + 1).Trim());
            }

            TryGetUINT("SrcSeqNo", out SrcSeqNo_);

            if(TryGetValue("ErrCode", out ErrCode_))
            {
                TryGetValue("ErrText", out ErrText_);
            }
        }

        public bool TryGetUINT(string key, out UInt32 value)
        {
            string svalue;
            if(TryGetValue(key, out svalue))
            {
                return UInt32.TryParse(svalue, out value);
            }
            value = 0;
            return false;
        }
    }

    public class MessageBuilder
    {
        UInt32 MsgSeqNo_;
        StringBuilder Builder_ = new StringBuilder();

        /// <summary>
        /// SeqNo is always the first field, and Cmd is added only when it is non-empty.
        /// </summary>
        public MessageBuilder(UInt32 seqno, string cmd)
        {
            MsgSeqNo_ = seqno;

            Append(string.Format("SeqNo={0}", seqno));
            if(!string.IsNullOrEmpty(cmd))
            {
                Append(string.Format("Cmd={0}", cmd));
            }
        }

        public UInt32 MsgSeqNo
        {
            get { return MsgSeqNo_; }
        }
        public override string ToString()
        {
            return Builder_.ToString();
        }

        public void Append(string arg)
        {
            Builder_.AppendFormat("{0}\x001", arg);
        }

        /// <summary>
        /// Turns the trailing separator into the '\n' line terminator, so "SeqNo=5\x01Cmd=H\x01" is
        /// sent as "SeqNo=5\x01Cmd=H\n".
        /// </summary>
        public byte[] ToSendBytes()
        {
            StringBuilder sendBuilder = new StringBuilder(ToString());
            int len = sendBuilder.Length;
            if(len > 0)
            {
                if(sendBuilder[len-1] == '\x001')
                {
                    sendBuilder[len-1] = '\n';
                }
                else
                    sendBuilder.Append('\n');
            }
            return Encoding.Default.GetBytes(sendBuilder.ToString());
        }

    }
}
