// 替身 (stand-in): XSim 模擬交易伺服器與報價端.
// 以 TCP 說 XSim 協定 (欄位 key=value 以 \x01 分隔, \n 結尾): 登入 s, 新單 n (回覆後逐筆成交 r), 刪單 d,
// 委託查詢 a (每筆 o, 最後 a), 心跳 H. 成交價為標準輸入最後輸入的價格 (留在市場的限價單為其限價).
// 報價: 建立 KWAYMCS (訂閱) 與 KWAYMCQ (報價) 佇列, 標準輸入每行 "商品 價格 [買價 賣價]" 發給已訂閱的商品並撮合委託.
// 今日委託與訂閱寫在狀態檔, 重新啟動後沿用.
// 用法: XSimServer PORT USER PASSWORD BrkID-Ivac-Name-MarketHex[,...] BrkID-lastOrdNo[,...] [狀態檔]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cube.KFCLib;

namespace XSimServer
{
    class Order
    {
        public string OrdNo, BrkID, Ivac, SymbID, Side, Pri, TIF, UsrDef;
        public int Qty, CumQty, Leaves;
        public bool Triggered;

        public string Root { get { return SymbID.Split('/')[0]; } }
        public bool IsBuy { get { return Side == "B"; } }
        string[] Prices { get { return Pri.Split('/'); } }
        public bool IsMarket { get { return Pri == "M"; } }
        /// <summary>停損價 (p/M, p/q), 沒有時為 0</summary>
        public double Stop { get { return Prices.Length > 1 ? Parse(Prices[0]) : 0; } }
        /// <summary>限價 (p, p/q), 市價為 0</summary>
        public double Limit { get { return Prices.Length > 1 ? (Prices[1] == "M" ? 0 : Parse(Prices[1])) : (IsMarket ? 0 : Parse(Pri)); } }

        public static double Parse(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        public string ToLine()
        {
            return string.Join("\t", new string[] { "ORD", OrdNo, BrkID, Ivac, SymbID, Side, Pri, TIF, UsrDef,
                Qty.ToString(), CumQty.ToString(), Leaves.ToString(), Triggered ? "1" : "0" });
        }

        public static Order FromLine(string[] f)
        {
            Order o = new Order();
            o.OrdNo = f[1]; o.BrkID = f[2]; o.Ivac = f[3]; o.SymbID = f[4]; o.Side = f[5]; o.Pri = f[6]; o.TIF = f[7]; o.UsrDef = f[8];
            o.Qty = int.Parse(f[9]); o.CumQty = int.Parse(f[10]); o.Leaves = int.Parse(f[11]); o.Triggered = f[12] == "1";
            return o;
        }
    }

    class Program
    {
        static readonly object Lock_ = new object();
        static string User_, Password_, IvacNos_, StateFile_;
        static readonly Dictionary<string, string> LastOrdNos_ = new Dictionary<string, string>();
        static readonly List<Order> Orders_ = new List<Order>();
        static readonly Dictionary<string, double> LastPrices_ = new Dictionary<string, double>();
        static readonly HashSet<string> Subscribed_ = new HashSet<string>();
        static readonly List<Session> Sessions_ = new List<Session>();
        static CCycleQueueSM Quotes_;
        static int MktSeq_;

        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("用法: XSimServer PORT USER PASSWORD BrkID-Ivac-Name-MarketHex[,...] BrkID-lastOrdNo[,...] [狀態檔]");
                return 2;
            }
            int port = int.Parse(args[0]);
            User_ = args[1];
            Password_ = args[2];
            IvacNos_ = args[3];
            foreach (string v in args[4].Split(','))
            {
                int i = v.IndexOf('-');
                LastOrdNos_[v.Substring(0, i)] = v.Substring(i + 1);
            }
            StateFile_ = args.Length > 5 ? args[5]
                : Path.Combine(Path.GetTempPath(), "XSimServer", string.Format("state_{0}_{1:yyyyMMdd}.txt", port, DateTime.Today));
            LoadState();

            CCycleQueueSM subscriptions = CCycleQueueSM.Create("KWAYMCS");
            Quotes_ = CCycleQueueSM.Create("KWAYMCQ");
            Quotes_.Clear();
            new Thread(() => ReadSubscriptions(subscriptions)) { IsBackground = true }.Start();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            Console.WriteLine("XSimServer listening on 127.0.0.1:{0}, {1} orders today", port, Orders_.Count);

            string line;
            while ((line = Console.ReadLine()) != null)
                OnPriceLine(line);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        #region 狀態檔
        static void LoadState()
        {
            if (!File.Exists(StateFile_))
                return;
            Dictionary<string, Order> orders = new Dictionary<string, Order>();
            foreach (string line in File.ReadAllLines(StateFile_, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f[0] == "SUB")
                    Subscribed_.Add(f[1]);
                else if (f[0] == "ORD")
                    orders[f[2] + "-" + f[1]] = Order.FromLine(f);
            }
            Orders_.AddRange(orders.Values);
            Orders_.Sort((a, b) => string.CompareOrdinal(a.OrdNo, b.OrdNo));
            foreach (Order o in Orders_)
            {
                string last;
                if (!LastOrdNos_.TryGetValue(o.BrkID, out last) || string.CompareOrdinal(o.OrdNo, last) > 0)
                    LastOrdNos_[o.BrkID] = o.OrdNo;
            }
        }

        static void Save(string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StateFile_)));
            File.AppendAllText(StateFile_, line + "\n", Encoding.UTF8);
        }
        #endregion

        #region 報價
        static void ReadSubscriptions(CCycleQueueSM queue)
        {
            while (true)
            {
                byte[] msg = queue.Peek();
                if (msg == null)
                    continue;
                string[] s = Encoding.Default.GetString(msg).Split('|');
                lock (Lock_)
                {
                    if (s.Length > 1 && Subscribed_.Add(s[1]))
                        Save("SUB\t" + s[1]);
                }
                Console.WriteLine("subscribe {0}", string.Join("|", s));
            }
        }

        /// <summary>"商品 價格 [買價 賣價]": 發報價給訂閱者, 撮合該商品的委託</summary>
        static void OnPriceLine(string line)
        {
            string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2 || Order.Parse(f[1]) <= 0)
            {
                if (f.Length > 0)
                    Console.WriteLine("格式: 商品 價格 [買價 賣價]");
                return;
            }
            lock (Lock_)
            {
                LastPrices_[f[0]] = Order.Parse(f[1]);
                if (Subscribed_.Contains(f[0]))
                {
                    Quotes_.Add(Encoding.Default.GetBytes(f[0] + "|T|" + f[1]));
                    if (f.Length > 3)
                    {
                        Quotes_.Add(Encoding.Default.GetBytes(f[0] + "|B|" + f[2]));
                        Quotes_.Add(Encoding.Default.GetBytes(f[0] + "|A|" + f[3]));
                    }
                }
                foreach (Order o in Orders_)
                {
                    if (o.Leaves > 0 && o.Root == f[0])
                        Match(o, false);
                }
            }
            Console.WriteLine("price {0} {1}", f[0], f[1]);
        }

        /// <summary>依最後價格撮合: 停損價到了才觸發, 市價或價格可成交時全部成交</summary>
        static bool CanFill(Order o, bool trigger)
        {
            double last;
            if (!LastPrices_.TryGetValue(o.Root, out last))
                return false;
            if (o.Stop > 0 && !o.Triggered)
            {
                if (o.IsBuy ? last < o.Stop : last > o.Stop)
                    return false;
                o.Triggered = trigger;
            }
            return o.Limit == 0 || (o.IsBuy ? last <= o.Limit : last >= o.Limit);
        }

        /// <summary>新單、剛觸發的停損單與市價以最後價格成交, 留在市場的限價單以其限價成交</summary>
        static void Match(Order o, bool incoming)
        {
            bool triggered = o.Triggered;
            if (!CanFill(o, true))
            {
                if (o.Triggered != triggered)
                    Save(o.ToLine());
                return;
            }
            double price = incoming || o.Triggered != triggered || o.Limit == 0 ? LastPrices_[o.Root] : o.Limit;
            int qty = o.Leaves;
            o.CumQty += qty;
            o.Leaves = 0;
            Save(o.ToLine());
            Broadcast(Msg(0, "r", "OrdNo=" + o.OrdNo, "Pri=" + price.ToString(CultureInfo.InvariantCulture),
                "Qty=" + qty, "MktSeq=" + (++MktSeq_), "Time=" + DateTime.Now.ToString("HHmmss")));
        }
        #endregion

        #region 連線
        static void Accept(TcpListener listener)
        {
            while (true)
            {
                Session s = new Session(listener.AcceptTcpClient());
                new Thread(s.Run) { IsBackground = true }.Start();
            }
        }

        static string Msg(uint srcSeqNo, string cmd, params string[] fields)
        {
            StringBuilder sb = new StringBuilder();
            if (srcSeqNo > 0)
                sb.Append("SrcSeqNo=" + srcSeqNo + "\x01");
            sb.Append("Cmd=" + cmd);
            foreach (string f in fields)
                sb.Append("\x01" + f);
            return sb.Append('\n').ToString();
        }

        static void Broadcast(string msg)
        {
            foreach (Session s in Sessions_.ToArray())
                s.Send(msg);
        }

        class Session
        {
            readonly TcpClient Client_;
            readonly NetworkStream Stream_;

            public Session(TcpClient client)
            {
                Client_ = client;
                Stream_ = client.GetStream();
            }

            public void Send(string msg)
            {
                byte[] buf = Encoding.Default.GetBytes(msg);
                try
                {
                    Stream_.Write(buf, 0, buf.Length);
                }
                catch (IOException)
                {
                }
            }

            public void Run()
            {
                Console.WriteLine("connected {0}", Client_.Client.RemoteEndPoint);
                StreamReader reader = new StreamReader(Stream_, Encoding.Default);
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lock (Lock_)
                        {
                            OnMessage(line);
                        }
                    }
                }
                catch (IOException)
                {
                }
                lock (Lock_)
                {
                    Sessions_.Remove(this);
                }
                Client_.Close();
                Console.WriteLine("disconnected");
            }

            void OnMessage(string line)
            {
                Dictionary<string, string> v = new Dictionary<string, string>();
                foreach (string f in line.Split('\x01'))
                {
                    int i = f.IndexOf('=');
                    if (i > 0)
                        v[f.Substring(0, i)] = f.Substring(i + 1);
                }
                string cmd, sseq;
                uint seq;
                v.TryGetValue("Cmd", out cmd);
                v.TryGetValue("SeqNo", out sseq);
                uint.TryParse(sseq, out seq);
                if (cmd != "H")
                    Console.WriteLine("recv {0}", line.Replace('\x01', ' '));
                switch (cmd)
                {
                    case "s": Signon(seq, v); break;
                    case "n": NewOrder(seq, v); break;
                    case "d": Cancel(seq, v); break;
                    case "a": Query(seq, v); break;
                    case "H": Send(Msg(seq, "H")); break;
                    default: Send(Msg(seq, cmd, "ErrCode=900", "ErrText=不支援的命令")); break;
                }
            }

            void Signon(uint seq, Dictionary<string, string> v)
            {
                string uid, pwd;
                v.TryGetValue("UID", out uid);
                v.TryGetValue("PWD", out pwd);
                if (uid != User_ || pwd != Password_)
                {
                    Send(Msg(seq, "s", "ErrCode=101", "ErrText=使用者或密碼錯誤"));
                    return;
                }
                List<string> ordNos = new List<string>();
                foreach (KeyValuePair<string, string> kv in LastOrdNos_)
                    ordNos.Add(kv.Key + "-" + kv.Value);
                Send(Msg(seq, "s", "OrdNos=" + string.Join(",", ordNos), "IvacNos=" + IvacNos_));
                Sessions_.Add(this);
            }

            static bool IsAccount(string brkID, string ivac)
            {
                foreach (string a in IvacNos_.Split(','))
                {
                    string[] f = a.Split('-');
                    if (f.Length > 1 && f[0] == brkID && f[1] == ivac)
                        return true;
                }
                return false;
            }

            void NewOrder(uint seq, Dictionary<string, string> v)
            {
                Order o = new Order();
                v.TryGetValue("OrdNo", out o.OrdNo);
                v.TryGetValue("SymbID", out o.SymbID);
                v.TryGetValue("BrkID", out o.BrkID);
                v.TryGetValue("Ivac", out o.Ivac);
                v.TryGetValue("Side", out o.Side);
                v.TryGetValue("Pri", out o.Pri);
                v.TryGetValue("TIF", out o.TIF);
                v.TryGetValue("UsrDef", out o.UsrDef);
                string qty;
                v.TryGetValue("Qty", out qty);
                int.TryParse(qty, out o.Qty);
                string err = null;
                if (!IsAccount(o.BrkID, o.Ivac))
                    err = "ErrText=帳號錯誤";
                else if (string.IsNullOrEmpty(o.OrdNo) || Orders_.Exists(x => x.BrkID == o.BrkID && x.OrdNo == o.OrdNo))
                    err = "ErrText=委託書號錯誤";
                else if (string.IsNullOrEmpty(o.SymbID) || (o.Side != "B" && o.Side != "S") || o.Qty <= 0)
                    err = "ErrText=商品、買賣別或數量錯誤";
                else if (o.Pri == null || (!o.IsMarket && o.Limit <= 0 && !o.Pri.EndsWith("/M")) || (o.Pri.Contains("/") && o.Stop <= 0))
                    err = "ErrText=價格錯誤";
                if (err != null)
                {
                    Send(Msg(seq, "n", "OrdNo=" + o.OrdNo, "ErrCode=201", err));
                    return;
                }

                // 剩餘量: 可成交的 (隨後回報成交) 或留在市場的; 立即或取消(I)不能成交時為 0
                o.Leaves = o.TIF == "I" && !CanFill(o, false) ? 0 : o.Qty;
                Orders_.Add(o);
                LastOrdNos_[o.BrkID] = o.OrdNo;
                Save(o.ToLine());
                Send(Msg(seq, "n", "OrdNo=" + o.OrdNo, "Qty=" + o.Leaves));
                if (o.Leaves > 0)
                    Match(o, true);
            }

            void Cancel(uint seq, Dictionary<string, string> v)
            {
                string brkID, ordNo;
                v.TryGetValue("BrkID", out brkID);
                v.TryGetValue("OrdNo", out ordNo);
                Order o = Orders_.Find(x => x.BrkID == brkID && x.OrdNo == ordNo);
                if (o == null)
                {
                    Send(Msg(seq, "d", "OrdNo=" + ordNo, "ErrCode=301", "ErrText=查無委託"));
                    return;
                }
                if (o.Leaves > 0)
                {
                    o.Leaves = 0;
                    Save(o.ToLine());
                }
                Send(Msg(seq, "d", "OrdNo=" + ordNo, "Qty=0", "CumQty=" + o.CumQty));
            }

            void Query(uint seq, Dictionary<string, string> v)
            {
                string brkID, ivac;
                v.TryGetValue("BrkID", out brkID);
                v.TryGetValue("Ivac", out ivac);
                int count = 0;
                foreach (Order o in Orders_)
                {
                    if (o.BrkID != brkID || o.Ivac != ivac)
                        continue;
                    count++;
                    Send(Msg(seq, "o", "BrkID=" + o.BrkID, "Ivac=" + o.Ivac, "UsrDef=" + o.UsrDef, "OrdNo=" + o.OrdNo,
                        "CumQty=" + o.CumQty, "Qty=" + o.Leaves));
                }
                Send(Msg(seq, "a", "OrdsCount=" + count));
            }
        }
        #endregion
    }
}
