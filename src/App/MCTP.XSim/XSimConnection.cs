/*
 * Bridges the generic broker connection to a simulated trading server reached through
 * XSimIvrClient. Connecting opens the socket, the sign-on reply builds the account list, and every
 * later server line arrives through XSimClient_ReceivedValues on the UI thread. A new order is
 * recorded twice: in WorkingOrders_ by order number and in SendingOrders_ by message sequence
 * number, so the acknowledgement carrying SrcSeqNo can be matched back. Query rows, order reports
 * and fills are matched by OrdNo instead. XSimConnectionCreater builds the connection, and
 * XSimOrderCreaters supplies the order factory attached to each signed-on account.
 */
using System;

using Fenvivia;

namespace XSim
{
    public class XSimConnection : Fenvivia.BrokerConnection
    {
        XSimIvrClient XSimClient_ = new XSimIvrClient(); 
        /// <summary>
        /// Orders still waiting for their first reply, keyed by the request's sequence number; an
        /// entry leaves when the matching reply arrives or when the send fails.
        /// </summary>
        BrokerApiSendingOrders<int, XSimOrder> SendingOrders_ = new BrokerApiSendingOrders<int, XSimOrder>();

        public XSimConnection(BrokerConnectionParam param, BaseTradingCenter tradingCenter)
            : base(param, tradingCenter)
        {
            XSimClient_.ConnectError += XSimClient_ConnectError;
            XSimClient_.SignonResult += XSimClient_SignonResult;
            XSimClient_.ReceivedValues += XSimClient_ReceivedValues;
        }

        public override void Dispose()
        {
            XSimClient_.Dispose();
            base.Dispose();
        }

        #region ## MCBroker ##
        /// <summary>
        /// SendingOrders_ is cleared first because sequence numbers restart at 1 on every new
        /// socket, so keys left from an earlier session could match new replies. The connect is
        /// asynchronous: its outcome arrives later through ConnectError or SignonResult.
        /// OtherParam1 is sent as the manager name in the sign-on message.
        /// </summary>
        public override bool ConnectToBroker(string apiLogPath)
        {
            SendingOrders_.Clear();

            string hostName;
            int port;
            Host2IpPort(out hostName, out port);

            XSimClient_.Connect(apiLogPath, hostName, port, 
                ConnectionParam.UserID, ConnectionParam.PassWD, ConnectionParam.OtherParam1);

            return base.ConnectToBroker(apiLogPath);
        }

        public override bool DisconnectToBroker()
        {
            WriteLogMsg(MessageLevel.eMsgMsg, "Disconnect");
            XSimClient_.Disconnect();
            return base.DisconnectToBroker();
        }

        #endregion

        #region ## XSimClient 相關 ##
        void XSimClient_ConnectError(XSimClient sender, string errmsg)
        {
            SetConnectionState(BrokerConnectionState.LinkError, errmsg);
        }

        /// <summary>
        /// Turns the sign-on answer into accounts. Each account gets the shared order factory and a
        /// back-reference to this connection, and the list is handed to SetAccReady only when at
        /// least one account was built.
        /// </summary>
        void XSimClient_SignonResult(XSimIvrClient sender, IvrClientSignonResultArgs e)
        {
            if (!e.IsSuccess)
            {
                // 連線失敗!
                SetConnectionState(BrokerConnectionState.SignonFailed, e.ErrMsg);

                return;
            }

            try
            {
                AccRecs accRecs = new AccRecs();

                // Each comma-separated entry must split on '-' into at least four parts; the first
                // three become account identifiers and the fourth is a hexadecimal market code, so
                // a fourth part "1A" gives market 26. Entries with fewer parts are skipped.
                string[] ivacNoss = e.IvacNos.Split(',');
                foreach (string ivacNos in ivacNoss)
                {
                    string[] vs = ivacNos.Split('-');
                    if (vs.Length >= 4)
                    {
                        int accMarket = Convert.ToInt32(vs[3], 16);
                        AccRec accRec = AccRec.FetchAccRec((AccMarket)accMarket, vs[0], vs[1], string.Empty, vs[2]);
                        accRecs.Add(accRec);
                        accRec.OrderCreaters = XSimOrderCreaters.Creaters.CreateAccCreaters(accRec.AccMarket);
                        accRec.BrokerConnection = this;
                    }
                }

                if (accRecs.Count <= 0)
                {
                    SetConnectionState(BrokerConnectionState.SignonFailed, "登入失敗: 沒有可用帳號");
                    return;
                }
               
                SetAccReady(accRecs);
            }
            catch (Exception ex)
            {
                // A fourth part that is not valid hex makes Convert.ToInt32 throw; the exception
                // ends up here and is reported as a sign-on failure.
                SetConnectionState(BrokerConnectionState.SignonFailed, "登入失敗: 無法解析可交易帳號" + ex.Message);
                return;
            }

        }

        void XSimClient_ReceivedValues(XSimClient sender, ResultTagValues values)
        {
            // A positive SrcSeqNo means the line answers one of our requests. Heartbeat replies
            // (Cmd starting with 'H') are logged only at eMsgDtl or above, and other replies at
            // eMsgDbg or above.
            if (values.SrcSeqNo_ > 0)
            {
                string _cmd;
                values.TryGetValue("Cmd", out _cmd);
                if (_cmd != null && _cmd.Length > 0 && _cmd[0] == 'H')
                {
                    if (LogDetailFlag >= MessageLevel.eMsgDtl)
                    {
                        WriteLogMsg(MessageLevel.eMsgMsg, values.OrigRdStr_);
                    }
                }
                else if (LogDetailFlag >= MessageLevel.eMsgDbg)
                {
                    WriteLogMsg(MessageLevel.eMsgMsg, values.OrigRdStr_);
                }

                // Only new-order requests have entries here. When no entry is found, the line
                // falls through to the Cmd dispatch below.
                BrokerOrder border = SendingOrders_.TryGetBrokerOrderAndRemove((int)values.SrcSeqNo_);
                if (border != null)
                {
                    if (values.IsSuccess)
                    {
                        border.SetResult(BrokerResultCode.Successful, string.Empty, BrokerResultType.NewOrder);

                        string sQty; int qty;
                        // A reply Qty of 0 means nothing remains open, so all leaves are marked
                        // canceled and the order is taken off the working list. An order that is
                        // still working is added to WorkingOrders_ again.
                        if (values.TryGetValue("Qty", out sQty) && int.TryParse(sQty, out qty))
                        {
                            if (qty == 0)
                            {
                                border.SetTotalCanceledQuantity(border.LeavesQty);
                                WorkingOrders_.RemoveBrokerOrder(border);
                            }
                        }

                        if (border.IsWorkingOrder)
                        {
                            WorkingOrders_.AddBrokerOrder(border);
                        }
                    }
                    else
                        border.SetResult(values.ErrCode_, values.ErrText_, BrokerResultType.NewOrder);

                    return;
                }

            }

            string strCmd;
            // Unsolicited lines are routed by the first character of Cmd: 'o' is a query row, 'a'
            // ends a query, 'n' is ignored, 'd' is an order report and 'r' is a fill.
            if (values.TryGetValue("Cmd", out strCmd) && strCmd.Length > 0)
            {
                char c = strCmd[0];
                switch (c)
                {
                    case 'o': ParseOrdQueryResult(values); return;
                    case 'a': ParseOrdQueryEnd(values); return;
                    case 'n': return;
                    case 'd': ParseOrdReport(values); return;
                    case 'r': ParseOrdFilled(values); return;
                }
            }
            // Lines not dispatched above are logged here when the level is below eMsgDbg; at
            // eMsgDbg or above, a positive-SrcSeqNo line was already logged earlier.
            if (LogDetailFlag < MessageLevel.eMsgDbg)
            {
                WriteLogMsg(MessageLevel.eMsgMsg, values.OrigRdStr_);
            }

        }
        /// <summary>
        /// Pairs with QueryOrders: each sent query raises the pending count by one, and a reply
        /// carrying OrdsCount lowers it by one. The count's value itself is not read.
        /// </summary>
        private void ParseOrdQueryEnd(ResultTagValues values)
        {
            string strOrdsCount;
            if (values.TryGetValue("OrdsCount", out strOrdsCount))
                this.AdjQueryingRequestsCount(-1);
        }
        /// <summary>
        /// Handles one row of an order query. Every required tag (BrkID, Ivac, UsrDef, OrdNo) must
        /// be present and resolve, otherwise the row is dropped without notice. Rows whose UsrDef
        /// yields no positive owner ID are also dropped.
        /// </summary>
        private void ParseOrdQueryResult(ResultTagValues values)
        {

            string _BrkID;
            if (!values.TryGetValue("BrkID", out _BrkID))
                return;

            string _Ivac;
            if (!values.TryGetValue("Ivac", out _Ivac))
                return;

            AccRec accRec = AccRec.TryGetAccRec(_BrkID, _Ivac, string.Empty);
            if (accRec == null)
                return;

            string _UsrDef;
            if (!values.TryGetValue("UsrDef", out _UsrDef))
                return;

            int ownerID = BrokerOrder.ParseTDayBrokerOrderOwnerID(_UsrDef);
            if (ownerID <= 0)
                return;

            string _OrdNo;
            if (!values.TryGetValue("OrdNo", out _OrdNo))
                return;

            // The key is recorded before the lookup, so it is kept even when no BrokerOrder
            // matches. The order is taken first from TDayUnchangeWorkingOrders_ (which removes it
            // there) and otherwise from the account.
            AccTDayOrderKeys_.AddOrderKey(accRec, ownerID, _OrdNo);
            BrokerOrder border = TDayUnchangeWorkingOrders_.TryGetAndRemove(ownerID, _OrdNo);
            if (border == null)
            {
                border = accRec.TryGetBrokerOrder(ownerID, _OrdNo);
                if (border == null)
                    return;
            }

            ParseOrdReportQty(border, values);

            // 查詢==委託
            if (border.IsWorkingOrder)
            {
                WorkingOrders_.AddBrokerOrder(border);
            }

        }
        /// <summary>
        /// Reports and fills are matched only against WorkingOrders_ by OrdNo, so an order already
        /// removed from that list ignores any later lines.
        /// </summary>
        private BrokerOrder ParseGetBrokerOrder(ResultTagValues values)
        {
            string orderKey;
            if (!values.TryGetValue("OrdNo", out orderKey))
                return null;

            return WorkingOrders_.TryGetBrokerOrder(orderKey);
        }
        private void ParseOrdReport(ResultTagValues values)
        {
            BrokerOrder border = ParseGetBrokerOrder(values);
            if (border == null)
                return;

            ParseOrdReportQty(border, values);

            // An order that is no longer working after the quantity update is dropped from the
            // working list.
            if (!border.IsWorkingOrder)
            {
                WorkingOrders_.RemoveBrokerOrder(border);
            }
        }
        /// <summary>
        /// A fill needs Pri, Qty and MktSeq, but MktSeq is only checked for presence. The amount
        /// passed is price times quantity, e.g. 3 at 100.5 gives 301.5.
        /// </summary>
        private void ParseOrdFilled(ResultTagValues values)
        {
            BrokerOrder border = ParseGetBrokerOrder(values);
            if (border == null)
                return;

            string sPri, sQty, sMktSeq;
            if (!values.TryGetValue("Pri", out sPri))
                return;

            if (!values.TryGetValue("Qty", out sQty))
                return;

            if (!values.TryGetValue("MktSeq", out sMktSeq))
                return;

            int Qty;
            if (!int.TryParse(sQty, out Qty))
                return;

            double Pri;
            if (!double.TryParse(sPri, out Pri))
                return;

            string _Time;
            if (values.TryGetValue("Time", out _Time))
                border.StrLastTime = _Time;

            // 成交
            border.SetOrderMatch(Qty, Pri * Qty, MatchRptType.Match);

            if (!border.IsWorkingOrder)
            {
                // 已完成委託
                WorkingOrders_.RemoveBrokerOrder(border);
            }
        }
        /// <summary>
        /// CumQty is passed on as text. Qty is treated as the quantity still open, and its drop
        /// from LeavesQty is added to CanceledQuantity: LeavesQty 5 with Qty 2 adds 3 canceled. A
        /// Qty equal to or above LeavesQty changes nothing.
        /// </summary>
        private void ParseOrdReportQty(BrokerOrder border, ResultTagValues values)
        {
            string sQty;
            if (values.TryGetValue("CumQty", out sQty))
            {
                border.SetOrderMatchSummary(sQty, null);
            }

            int _Qty;
            if (values.TryGetValue("Qty", out sQty) && int.TryParse(sQty, out _Qty))
            {
                _Qty = border.LeavesQty - _Qty;
                if (_Qty > 0)
                {
                    border.SetTotalCanceledQuantity(_Qty + border.CanceledQuantity);
                }
            }
        }
        /// <summary>
        /// Logs the whole message at eMsgDbg or above. Returns false when the client has no stream
        /// or starting the write throws.
        /// </summary>
        private bool SendCmd(MessageBuilder sb)
        {
            if (LogDetailFlag >= MessageLevel.eMsgDbg)
            {
                WriteLogMsg(MessageLevel.eMsgMsg, sb.ToString());
            }
            return XSimClient_.SendCmd(sb);
        }
        #endregion

        #region ## BrokerConnection 相關 ##
        /// <summary>
        /// Disconnecting first makes callbacks of the old socket fail their state checks.
        /// ConnectToBroker reuses the log path saved by the last Connect and clears SendingOrders_.
        /// </summary>
        protected override void Reconnect()
        {
            SetConnectionState(BrokerConnectionState.Reconnecting, "Reconnecting...");

            XSimClient_.Disconnect();
            ConnectToBroker(XSimClient_.ApiLogPath);
        }

        protected override void QueryInventory(AccRec accRec)
        {

        }

        /// <summary>
        /// Sends an 'a' order query for the account; rows come back as 'o' lines and the end as an
        /// 'a' line. The pending count is raised only when the send succeeded, to match the
        /// decrement in ParseOrdQueryEnd. A null builder means there is no stream.
        /// </summary>
        protected override void QueryOrders(AccRec accRec)
        {

            MessageBuilder sb = XSimClient_.CreateMessageBuilder("a");
            if (sb == null)
                return;

            sb.Append(string.Format("BrkID={0}", accRec.BrokerNo));
            sb.Append(string.Format("Ivac={0}", accRec.AccNo));
            if (SendCmd(sb))
            {
                AdjQueryingRequestsCount(+1);
            }
        }

        /// <summary>
        /// Only XSimOrder instances can be sent; any other order type is marked unknown and
        /// rejected before a sequence number is taken.
        /// </summary>
        protected override bool SendNewBrokerOrder(BrokerOrder order, out string sendResult)
        {
            XSimOrder xSimOrder = order as XSimOrder;
            if(xSimOrder == null)
            {
                sendResult = order.SetUnknowBrokerOrder("XSim");
                return false;
            }
            MessageBuilder sb = XSimClient_.CreateMessageBuilder("n");
            if (sb == null)
            {
                sendResult = "No connection!";
                return false;
            }

            // The key comes from the broker's order-number counter received at sign-on; null means
            // that broker ID got no counter.
            string ordKey = XSimClient_.AllocOrdKey(xSimOrder.AccRec.BrokerNo);
            if (ordKey == null)
            {
                sendResult = "Invalid BrkID or OrdNo error!";
                return false;
            }

            sb.Append(string.Format("OrdNo={0}", ordKey));
            sb.Append(string.Format("SymbID={0}", xSimOrder.OrdSymbID_));
            sb.Append(string.Format("BrkID={0}", xSimOrder.AccRec.BrokerNo));
            sb.Append(string.Format("Ivac={0}", xSimOrder.AccRec.AccNo));
            sb.Append(string.Format("Side={0}", xSimOrder.StrOrigBS));
            sb.Append(string.Format("Qty={0}", xSimOrder.OrigQuantity));
            sb.Append(string.Format("Pri={0}", xSimOrder.StrPri_));
            sb.Append(string.Format("TIF={0}", xSimOrder.TIF_));
            // UsrDef carries the owner ID, which ParseOrdQueryResult reads back when the server
            // lists today's orders.
            sb.Append(string.Format("UsrDef={0}", xSimOrder.GetTDayBrokerOrderOwnerID(true)));

            WriteLogMsg(MessageLevel.eMsgMsg, sb.ToString());

            // The same key becomes the order number and both order keys. The order is then
            // registered in both lists before sending, so the acknowledgement and later reports
            // can find it. If the send fails, both registrations are undone.
            xSimOrder.OrderNo = ordKey;
            xSimOrder.OrigOrderKey = ordKey;
            xSimOrder.AmendOrderKey = ordKey;
            WorkingOrders_.AddBrokerOrder(xSimOrder);
            SendingOrders_.AddBrokerOrder((int)sb.MsgSeqNo, xSimOrder);
            if (SendCmd(sb))
            {
                sendResult = "Sending...";
                return true;
            }

            WorkingOrders_.RemoveBrokerOrder(xSimOrder);
            SendingOrders_.TryGetBrokerOrderAndRemove((int)sb.MsgSeqNo);
            sendResult = "No connection";
            return false;

        }
   
        /// <summary>
        /// Requests cancellation with a 'd' command carrying Qty=0. The result reflects only
        /// whether the bytes were handed to the socket, not the server's answer; removal of the
        /// order happens later through ParseOrdReport.
        /// </summary>
        protected override void SendCancelOrder(BrokerOrder border)
        {
            MessageBuilder sb = XSimClient_.CreateMessageBuilder("d");
            if (sb == null)
            {
                border.SetResult(BrokerResultCode.UnableToSendOrder, string.Empty, BrokerResultType.CancelOrder);
                return;
            }
            sb.Append(string.Format("SymbID={0}", border.BrokerSymbolKey));
            sb.Append(string.Format("BrkID={0}", border.AccRec.BrokerNo));
            sb.Append(string.Format("OrdNo={0}", border.OrderNo));
            sb.Append("Qty=0");

            if (SendCmd(sb))
                border.SetResult(BrokerResultCode.Successful, string.Empty, BrokerResultType.CancelOrder);
            else
                border.SetResult(BrokerResultCode.UnableToSendOrder, string.Empty, BrokerResultType.CancelOrder);
        }

        protected override void SendingOrdersFinished()
        {
            base.SendingOrdersFinished();
        }
        #endregion
    }

    public class XSimConnectionCreater : IBrokerConnectionCreater
    {
        #region IBrokerConnectionCreater 成員

        public void Initialize(BaseTradingCenter tradingCenter)
        {
            // Market support is loaded for futures only, matching the single futures creator in
            // XSimOrderCreaters.
            Cubic.CSTC.TW.MarketLoader.Initialize(tradingCenter, Cubic.CSTC.TW.MarketSupport.Futures);
        }

        public BrokerConnection CreateBrokerConnection(BrokerConnectionParam param, BaseTradingCenter tradingCenter)
        {
            return new XSimConnection(param, tradingCenter);
        }

        #endregion
    }

    internal class XSimOrderCreaters : BrokerOrderCreaters
    {
        public XSimOrderCreaters()
        {
            AddOrderCreater(new OrderCreater(Cubic.CSTC.TW.MarketLoader.TwFutSymbolMarket));
        }

        /// <summary>
        /// One shared factory set, holding a creator for the futures symbol market, is handed to
        /// every signed-on account.
        /// </summary>
        public static readonly BrokerOrderCreaters Creaters = new XSimOrderCreaters();

        class OrderCreater : BrokerOrderCreater
        {
            public OrderCreater(Fenvivia.SymbolMarket market)
                : base(market)
            {
            }

            /// <summary>
            /// PositionDay builds an order with delivery 0 for the inventory quantity, and
            /// CloseCurClose builds one for the new delivery month. CloseCurPreClose and any
            /// unlisted method return null, so no roll-over order is made.
            /// </summary>
            public override BrokerOrder CreateRollOverOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, int newDeliveryYYYYMM, int qtyInventory, InventoryRollOverMethod method, OrderEType etype)
            {
                //"PositionDay/CloseCurPreClose/CloseCurClose/CloseLongCurLong_CloseShortCurShort/CloseLongCurShort_CloseShortCurLong"
                switch (method)
                {
                    case InventoryRollOverMethod.PositionDay: return new XSimOrder(owner, accRec, bsymb, 0, qtyInventory);
                    case InventoryRollOverMethod.CloseCurPreClose: return null;
                    case InventoryRollOverMethod.CloseCurClose: return new XSimOrder(owner, accRec, bsymb, newDeliveryYYYYMM, qtyInventory);
                    case InventoryRollOverMethod.CloseLongCurLong_CloseShortCurShort: //"多轧多空转空"
                        {
                            return new XSimOrder(owner, accRec, bsymb, 0, -qtyInventory, etype); // 不能用合约老月後新月的方式, 直接將舊合約的部位平倉即可
                        }
                    case InventoryRollOverMethod.CloseLongCurShort_CloseShortCurLong: //"多轧空空转多"
                        {
                            return new XSimOrder(owner, accRec, bsymb, 0, -qtyInventory, etype); // 不能用合約老月後新月的方式, 直接將舊合約的部位平倉即可
                        }
                }

                return null;
            }

            public override BrokerOrder CreateBrokerOrder(IBrokerOrderOwner owner, AccRec accRec, BrokerSymbol bsymb, OrderPType ptype, double pri, int qty,
                OrderEType etype,
                out CreateBrokerOrderResult result)
            {

                // Creation always reports success; price type, price and quantity are passed to
                // XSimOrder unchecked.
                result = CreateBrokerOrderResult.Successful;
                return new XSimOrder(owner, accRec, bsymb, ptype, pri, qty, etype);
            }

        }
    }
}
