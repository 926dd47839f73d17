/*
 * Tracks one order sent to a broker: a signed original quantity (buy positive, sell negative),
 * cumulative fills, cancels and a rejection flag, from which LeavesQty is derived. Broker
 * callbacks (SetResult, SetOrderMatch, SetOrderMatchSummary, SetTotalCanceledQuantity,
 * SetTDayChanged) update those counters and then go through Notify. Notify hands the order to the
 * trading center's SaveBrokerOrder and then to the owner's OnBrokerOrderChanged. Orders are stored
 * as one tab-separated line built by PersistentBuilder and read back field by field through
 * PersistentSplitter. The subclass that rebuilds a line is looked up by RestorerName in a static
 * registry of restore handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenvivia
{
    /// <summary>由 Persistent 字串還原券商委託</summary>
    public delegate BrokerOrder BrokerOrderRestoreHandler(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, PersistentSplitter ps);

    /// <summary>券商委託的擁有者 (APOrder), 接收委託的事件</summary>
    public interface IBrokerOrderOwner
    {
        int BrokerOrderOwnerID { get; }
        void OnBrokerOrderChanged(BrokerOrder border, BrokerOrderEvent e, int qty, double amount);
    }

    /// <summary>組成 Persistent 字串 (欄位以 Tab 分隔)</summary>
    public class PersistentBuilder
    {
        readonly List<string> Fields_ = new List<string>();

        public void Append(string value)
        {
            // Tabs and newlines inside a value become spaces, so a value cannot split into extra
            // fields or lines; null is written as an empty field.
            Fields_.Add((value ?? string.Empty).Replace('\t', ' ').Replace('\n', ' '));
        }

        public override string ToString()
        {
            return string.Join("\t", Fields_);
        }
    }

    /// <summary>依序取出 Persistent 字串的欄位</summary>
    public class PersistentSplitter
    {
        readonly string[] Fields_;
        int Pos_;

        public PersistentSplitter(string line)
        {
            Fields_ = line.Split('\t');
        }

        public string FetchStr()
        {
            // Reading past the last field returns an empty string instead of throwing, so a short
            // line yields empty values; the numeric parses in the restore constructor then fail
            // with FormatException.
            return Pos_ < Fields_.Length ? Fields_[Pos_++] : string.Empty;
        }
    }

    /// <summary>
    /// 送到券商的一筆委託: 數量(買正賣負)、成交、刪單與剩餘量, 事件通知擁有者並寫入今日委託檔
    /// </summary>
    public abstract class BrokerOrder
    {
        /// <summary>
        /// Maps RestorerName to the handler that rebuilds that subclass from a persistent line;
        /// AddRestorer and TryGetRestorer both lock on this dictionary.
        /// </summary>
        static readonly Dictionary<string, BrokerOrderRestoreHandler> Restorers_ = new Dictionary<string, BrokerOrderRestoreHandler>();

        IBrokerOrderOwner Owner_;
        readonly AccRec AccRec_;
        readonly BrokerSymbol BrokerSymbol_;
        /// <summary>
        /// Signed: positive for buy, negative for sell; StrOrigBS reads the sign and OrigQuantity
        /// drops it.
        /// </summary>
        int OrigQty_;
        double OrigPrice_;
        OrderEType OrigEType_;
        /// <summary>
        /// New orders take today's date; the restore constructor overwrites it with the stored day.
        /// </summary>
        DateTime TDay_ = TradingDay;
        int FilledQty_;
        double FilledAmount_;
        int CanceledQty_;
        bool IsRejected_;
        OrderPType ChgNewPtype_;

        #region 建構
        BrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb)
        {
            Owner_ = owner;
            AccRec_ = accRec;
            BrokerSymbol_ = bsymb;
            LastMessage = string.Empty;
        }

        /// <summary>由 Persistent 還原</summary>
        protected BrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, PersistentSplitter ps)
            : this(owner, accRec, bsymb)
        {
            // Fields are read in exactly the order BuildPersistentString writes them, so changing
            // one side without the other shifts every later field; numbers use invariant culture
            // on both sides so the line reads back the same under any locale.
            TDay_ = DateTime.ParseExact(ps.FetchStr(), "yyyyMMdd", CultureInfo.InvariantCulture);
            OrigQty_ = int.Parse(ps.FetchStr());
            OrigPrice_ = double.Parse(ps.FetchStr(), CultureInfo.InvariantCulture);
            OrigEType_ = (OrderEType)int.Parse(ps.FetchStr());
            OrderNo = ps.FetchStr();
            OrigOrderKey = ps.FetchStr();
            AmendOrderKey = ps.FetchStr();
            FilledQty_ = int.Parse(ps.FetchStr());
            FilledAmount_ = double.Parse(ps.FetchStr(), CultureInfo.InvariantCulture);
            CanceledQty_ = int.Parse(ps.FetchStr());
            IsRejected_ = ps.FetchStr() == "1";
        }

        /// <summary>新單</summary>
        protected BrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, double pri, int qty, OrderEType etype)
            : this(owner, accRec, bsymb)
        {
            OrigPrice_ = pri;
            OrigQty_ = qty;
            OrigEType_ = etype;
        }

        /// <summary>庫存轉倉 (市價)</summary>
        protected BrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int qtyInventory)
            : this(owner, accRec, bsymb, 0, qtyInventory, OrderEType.Close)
        {
        }

        /// <summary>
        /// Same as the roll-over constructor but with a caller-chosen order type; the price is 0 in
        /// both.
        /// </summary>
        protected BrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int qtyInventory, OrderEType etype)
            : this(owner, accRec, bsymb, 0, qtyInventory, etype)
        {
        }
        #endregion

        #region 還原
        public static void AddRestorer(string name, BrokerOrderRestoreHandler handler)
        {
            lock (Restorers_)
            {
                // A second registration under the same name replaces the first.
                Restorers_[name] = handler;
            }
        }

        internal static BrokerOrderRestoreHandler TryGetRestorer(string name)
        {
            lock (Restorers_)
            {
                BrokerOrderRestoreHandler handler;
                // Leaves handler null when the name is unknown, so callers must check the result
                // for null.
                Restorers_.TryGetValue(name, out handler);
                return handler;
            }
        }

        public abstract string RestorerName { get; }

        /// <summary>
        /// An override should call the base first and append its own fields after it, to match a
        /// restore constructor that reads the base fields first.
        /// </summary>
        protected virtual void BuildPersistentString(PersistentBuilder sb)
        {
            sb.Append(TDay_.ToString("yyyyMMdd"));
            sb.Append(OrigQty_.ToString());
            sb.Append(OrigPrice_.ToString(CultureInfo.InvariantCulture));
            sb.Append(((int)OrigEType_).ToString());
            sb.Append(OrderNo);
            sb.Append(OrigOrderKey);
            sb.Append(AmendOrderKey);
            sb.Append(FilledQty_.ToString());
            sb.Append(FilledAmount_.ToString(CultureInfo.InvariantCulture));
            sb.Append(CanceledQty_.ToString());
            sb.Append(IsRejected_ ? "1" : "0");
        }

        /// <summary>今日委託檔的一行: 還原者名稱, 擁有者, 帳號, 商品, 委託內容</summary>
        internal string ToPersistentString()
        {
            PersistentBuilder sb = new PersistentBuilder();
            sb.Append(RestorerName);
            sb.Append(OwnerID.ToString());
            sb.Append(AccRec_.BrokerNo);
            sb.Append(AccRec_.AccNo);
            sb.Append(AccRec_.SubAccNo);
            sb.Append(BrokerSymbolKey);
            // The order's own fields follow the six header fields written above.
            BuildPersistentString(sb);
            return sb.ToString();
        }
        #endregion

        #region 屬性
        /// <summary>交易日</summary>
        public static DateTime TradingDay
        {
            get { return DateTime.Today; }
        }

        public AccRec AccRec { get { return AccRec_; } }
        public string BrokerSymbolKey { get { return BrokerSymbol_.SymbolKey; } }
        public string OrderNo { get; set; }
        public string OrigOrderKey { get; set; }
        public string AmendOrderKey { get; set; }
        public string LastMessage { get; protected set; }
        public string StrLastTime { get; set; }
        /// <summary>
        /// A zero quantity reports S.
        /// </summary>
        public string StrOrigBS { get { return OrigQty_ > 0 ? "B" : "S"; } }
        public int OrigQuantity { get { return Math.Abs(OrigQty_); } }
        public int CanceledQuantity { get { return CanceledQty_; } }
        /// <summary>
        /// Example: sell 10 (OrigQty_ -10) with 3 filled and 2 canceled gives 10 - 3 - 2 = 5. A
        /// rejected order gives 0 whatever the counts, and overfills clamp to 0.
        /// </summary>
        public int LeavesQty { get { return IsRejected_ ? 0 : Math.Max(0, OrigQuantity - FilledQty_ - CanceledQty_); } }
        public bool IsWorkingOrder { get { return LeavesQty > 0; } }
        internal DateTime TDay { get { return TDay_; } }

        public int OwnerID
        {
            // 0 stands for an order with no owner.
            get { return Owner_ == null ? 0 : Owner_.BrokerOrderOwnerID; }
        }

        internal IBrokerOrderOwner Owner
        {
            get { return Owner_; }
            set { Owner_ = value; }
        }

        protected IBrokerOrderOwner BrokerOrderOwner { get { return Owner_; } }
        protected OrderEType OrigEType { get { return OrigEType_; } }
        protected OrderPType ChgNewPtype { set { ChgNewPtype_ = value; } }

        /// <summary>今日委託的擁有者代號 (送給券商的 UsrDef): 交易日.擁有者</summary>
        public string GetTDayBrokerOrderOwnerID(bool withTDay)
        {
            // With the day the result is the yyyyMMdd trading day, a dot, and the owner id;
            // without it, only the id.
            return withTDay ? TDay_.ToString("yyyyMMdd") + "." + OwnerID : OwnerID.ToString();
        }

        /// <summary>解析 GetTDayBrokerOrderOwnerID; 不是今日的或格式不對傳回 0</summary>
        public static int ParseTDayBrokerOrderOwnerID(string usrDef)
        {
            if (string.IsNullOrEmpty(usrDef))
                return 0;
            // Trace: "D.42" with D equal to today's yyyyMMdd gives 42, and a different D gives 0.
            // A plain "42" has no day to check and gives 42, and a non-numeric last part gives 0.
            // With several dots only the first and last parts are used.
            string[] s = usrDef.Split('.');
            if (s.Length > 1 && s[0] != TradingDay.ToString("yyyyMMdd"))
                return 0;
            int id;
            return int.TryParse(s[s.Length - 1], out id) ? id : 0;
        }
        #endregion

        #region 回報
        public void SetResult(BrokerResultCode code, string msg, BrokerResultType type)
        {
            // Success means code Successful; a failure with an empty message falls back to the
            // code's name as the message.
            SetResult(code == BrokerResultCode.Successful, string.IsNullOrEmpty(msg) && code != BrokerResultCode.Successful ? code.ToString() : msg, type);
        }

        public void SetResult(string errCode, string errText, BrokerResultType type)
        {
            // An empty error code counts as success and passes the text through; otherwise the
            // message becomes "(code)text".
            SetResult(string.IsNullOrEmpty(errCode), string.IsNullOrEmpty(errCode) ? errText : string.Format("({0}){1}", errCode, errText), type);
        }

        void SetResult(bool isSuccess, string msg, BrokerResultType type)
        {
            LastMessage = msg ?? string.Empty;
            // A cancel reply never changes IsRejected_, because the order itself stays. A
            // successful cancel reply raises no event here, and cancelled quantity arrives through
            // SetTotalCanceledQuantity.
            if (type == BrokerResultType.CancelOrder)
            {
                if (!isSuccess)
                    Notify(BrokerOrderEvent.CancelFailed, 0, 0);
                return;
            }
            // A rejection makes LeavesQty 0; a later success reply clears the flag again.
            IsRejected_ = !isSuccess;
            Notify(isSuccess ? BrokerOrderEvent.Submitted : BrokerOrderEvent.Rejected, 0, 0);
        }

        public void SetTotalCanceledQuantity(int totalCanceled)
        {
            // totalCanceled is cumulative, so only the increase is applied, capped at LeavesQty.
            // Example: with 2 canceled and 5 leaves, a report of 7 adds 5; a repeated 7 gives 0
            // and is ignored; a report of 20 still adds only 5.
            int qty = Math.Min(totalCanceled - CanceledQty_, LeavesQty);
            if (qty <= 0)
                return;
            CanceledQty_ += qty;
            Notify(BrokerOrderEvent.Canceled, qty, 0);
        }

        public void SetOrderMatch(int qty, double amount, MatchRptType type)
        {
            // Fill reports are deltas, and a zero or negative quantity is dropped without an
            // event. Quantity is not capped, so extra fills only push LeavesQty down to its 0
            // clamp.
            if (qty <= 0)
                return;
            FilledQty_ += qty;
            FilledAmount_ += amount;
            Notify(BrokerOrderEvent.Filled, qty, amount);
        }

        /// <summary>券商的累計成交 (查詢結果); 成交金額不明 (null) 時以委託價格計</summary>
        public void SetOrderMatchSummary(string cumQty, string cumAmount)
        {
            int cum;
            // Only a cumulative quantity above what is already filled is applied; equal, lower or
            // unparsable values are ignored.
            if (!int.TryParse(cumQty, out cum) || cum <= FilledQty_)
                return;
            double amount;
            if (cumAmount == null || !double.TryParse(cumAmount, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                amount = FilledAmount_ + (cum - FilledQty_) * OrigPrice_;
            SetOrderMatch(cum - FilledQty_, amount - FilledAmount_, MatchRptType.Match);
        }

        /// <summary>交易日已換, 剩餘量不再有效</summary>
        internal void SetTDayChanged()
        {
            // Moves all remaining quantity into the canceled count so LeavesQty becomes 0; the
            // event fires even when nothing was left.
            int qty = LeavesQty;
            CanceledQty_ += qty;
            Notify(BrokerOrderEvent.TDayChanged, qty, 0);
        }

        public string SetUnknowBrokerOrder(string broker)
        {
            LastMessage = string.Format("不是{0}的委託, 無法送出", broker);
            return LastMessage;
        }

        void Notify(BrokerOrderEvent e, int qty, double amount)
        {
            // The order is saved before the owner is told, so the saved state already includes the
            // change; with no broker connection nothing is saved but the owner is still notified.
            if (AccRec_.BrokerConnection != null)
                AccRec_.BrokerConnection.TradingCenter.SaveBrokerOrder(this);
            if (Owner_ != null)
                Owner_.OnBrokerOrderChanged(this, e, qty, amount);
        }
        #endregion

        #region 改價、改量
        public abstract BrokerOrder CreateChgPriOrder(uint qty, OrderPType ptype, double newPri);
        #endregion
    }
}
