/*
 * Keeps the latest price per symbol and a table of orders held locally until the market reaches
 * their price. On a trigger, each held order is turned into a market order, or a limit order for
 * stop-limits. setCorrentPrice stores each incoming price and then runs chkOrderPrice, which scans
 * the tracked orders for that symbol and passes triggered ones to SendNewOrder. SendNewOrder
 * cancels the broker order and places the converted one on the control's thread. While the scan
 * runs, washOrderFlag is set, so AddOrders, RemoveOrder and chgMCOrderID queue their changes,
 * which are applied once the scan ends.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MCTP
{
    public class WashMachine : Control
    {
        /// <summary>
        /// Source of settings, traders, order placement and logging. Every send, cancel and log
        /// call goes through it.
        /// </summary>
        Fenvivia.BaseTradingCenter TradingCenter;
        /// <summary>
        /// True only while chkOrderPrice is enumerating WashOrderList. Changing a SortedList while
        /// enumerating its Values throws, so while this is true, writers push their changes into
        /// NewOrders, FinishCanceledOrders or waitChangOrders instead.
        /// </summary>
        bool washOrderFlag = false;

        /// <summary>
        /// Status reported through OnOrderState when placing the converted order returns a reject
        /// message.
        /// </summary>
        private const ATPluginInterface.MTPA_OrdrsStatus WashRejectOrderStatus = ATPluginInterface.MTPA_OrdrsStatus.Rejected;

        /// <summary>
        /// Fraction, not percent: 0.5 means ±50% around the order price. It falls back to 0.5 if
        /// reading the settings throws, for example when TradingCenter or CommonSettings is null.
        /// </summary>
        public double WashPriceRange
        {
            get
            {
                try
                {
                    return this.TradingCenter.CommonSettings.WashPriceRange;
                }
                catch
                {
                    return 0.5d;
                }
            }
        }

        /// <summary>
        /// Falls back to true, meaning the range check stays on, if the settings cannot be read.
        /// </summary>
        public bool isCheckWashPrice
        {
            get
            {
                try
                {
                    return this.TradingCenter.CommonSettings.IsCheckWashPrice;
                }
                catch
                {
                    return true;
                }
            }
        }

        public WashMachine(Fenvivia.BaseTradingCenter tradingCenter)
        {
            // Forcing the handle here ties the control to the constructing thread. InvokeRequired,
            // Invoke and BeginInvoke then marshal work from other threads back to it.
            this.CreateHandle();
            this.TradingCenter = tradingCenter;
        }

        /// <summary>
        /// Routes log writes onto the control's thread when called from elsewhere. Invoke blocks
        /// the caller until the write has run.
        /// </summary>
        private void WriteToLog(Fenvivia.MessageLevel ML, string message)
        {
            if (this.InvokeRequired == true)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    this.TradingCenter.WriteLogMsg(ML, message);
                });
            }
            else
            {
                this.TradingCenter.WriteLogMsg(ML, message);
            }
        }

        /// <summary>
        /// Called from setCorrentPrice with the composite symbol key and the new price. Orders are
        /// triggered inside the loop. The queued additions, ID changes and removals are merged only
        /// after the flag is cleared.
        /// </summary>
        private void chkOrderPrice(string symbolkey, double price)
        {
            try
            {
                // From here on, any AddOrders, RemoveOrder or chgMCOrderID call is deferred. That
                // includes the RemoveOrder that SendNewOrder makes when ChkForWM fails during this
                // loop.
                washOrderFlag = true;

                foreach (WashOrder item in this.WashOrderList.Values)
                {
                    // Orders already converted and sent (NewOrderSending or any later state) are
                    // not triggered again.
                    if (item.washOrderState >= WashOrderStatus.NewOrderSending)
                        continue;

                    if (item.BrokerSymbolKey != symbolkey)
                        continue;

                    // A price too far from the order price is logged and ignored. With range 0.5
                    // and order price 100, any market price outside 50 to 150 is skipped.
                    if (checkPriceRange(price, item.SOrder.Price_) == false)
                    {
                        WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]市價【{2}】超出委託價格【{3}】上下【{4}%】範圍", item.APTrderID, item.APOrderID, price, item.SOrder.Price_, this.WashPriceRange * 100d));
                        continue;
                    }

                    // Each triggered order is marked CancelSending here, before SendNewOrder
                    // starts its thread, so a later price tick does not pick it up again from a
                    // stale state.
                    switch (item.SOrder.PType_)
                    {
                        // A buy stop triggers once the market is at or above the stop price, and a
                        // sell stop once it is at or below it. For example, a buy stop at 100
                        // fires at a market price of 100 or 101, but not at 99.
                        case Fenvivia.OrderPType.Stop:
                            if(item.SOrder.Side_ == Fenvivia.OrderSide.Buy && item.SOrder.Price_ <= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(B stop/stoplimit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            else if(item.SOrder.Side_ == Fenvivia.OrderSide.Sell && item.SOrder.Price_ >= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(S stop/stoplimit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            break;
                        case Fenvivia.OrderPType.StopLimit:
                            if (item.SOrder.Side_ == Fenvivia.OrderSide.Buy && item.SOrder.Price_ <= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(B stop/stoplimit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            else if (item.SOrder.Side_ == Fenvivia.OrderSide.Sell && item.SOrder.Price_ >= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(S stop/stoplimit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            break;
                        // Limits trigger the other way round. A buy limit at 100 fires when the
                        // market is 100 or lower, and a sell limit at 100 fires when it is 100 or
                        // higher.
                        case Fenvivia.OrderPType.Limit:
                            if (item.SOrder.Side_ == Fenvivia.OrderSide.Buy && item.SOrder.Price_ >= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(B limit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            else if (item.SOrder.Side_ == Fenvivia.OrderSide.Sell && item.SOrder.Price_ <= price)
                            {
                                item.washOrderState = WashOrderStatus.CancelSending;
                                WriteToLog(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market 委託修改中(S limit)，市價：{2}", item.APTrderID, item.APOrderID, price));
                                SendNewOrder(item);
                            }
                            break;
                        default:
                            break;
                    }
                }

                // From here the tables can be changed directly again. Calls that arrive now go
                // straight to WashOrderList instead of the queues.
                washOrderFlag = false;

                //新舊清單 併回WashOrders(Move from NewOrders)
                if (this.NewOrders.Count > 0)
                {
                    // Orders added during the scan are merged in. An ID that is already present is
                    // skipped rather than added twice.
                    foreach (var item in this.NewOrders)
                    {
                        if (this.WashOrderList.ContainsKey(item.MCOrderID) == false)
                        {
                            this.WashOrderList.Add(item.MCOrderID, item);
                        }
                    }
                    this.NewOrders.Clear();
                }

                if (this.waitChangOrders.Count > 0)
                {
                    WashOrder temp = null;
                    // Queued ID changes are applied as old-key to new-key re-keys. An old ID no
                    // longer in the table is dropped silently. If the new ID is already present,
                    // Add throws and the outer catch logs it.
                    foreach (var item in this.waitChangOrders)
                    {
                        temp = null;
                        if (this.WashOrderList.TryGetValue(item.Key, out temp))
                        {
                            temp.MCOrderID = item.Value;
                            this.WashOrderList.Remove(item.Key);
                            this.WashOrderList.Add(item.Value, temp);
                        }
                    }
                    this.waitChangOrders.Clear();
                }

                //刪除標記為Canceled 清單(移除WashOrderList)
                if (FinishCanceledOrders.Count > 0)
                {
                    // Queued removals run last, so an order added and removed during the same scan
                    // ends up removed.
                    foreach (var item in this.FinishCanceledOrders)
                    {
                        if (this.WashOrderList.ContainsKey(item))
                        {
                            this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("WM 移除Order {0}", item));
                            this.WashOrderList.Remove(item);
                        }
                    }
                    this.FinishCanceledOrders.Clear();
                }
            }
            catch (Exception e)
            {
                this.WriteToLog(Fenvivia.MessageLevel.Exception, "檢查是否觸價exception=" + e.Message);
            }
        }

        /// <summary>
        /// 檢查是否超出範圍
        /// </summary>
        /// <param name="mktPrice"></param>
        /// <param name="ordPrice"></param>
        /// <returns></returns>
        private bool checkPriceRange(double mktPrice, double ordPrice)
        {
            // With the check switched off, every price counts as in range.
            if (this.isCheckWashPrice == false)
            {
                return true;
            }
            else
            {
                // Both bounds are inclusive. With order price 200 and range 0.1, prices from 180
                // to 220 pass, while 179.9 or 220.1 fail.
                if (mktPrice > ordPrice * (1 + this.WashPriceRange) || mktPrice < ordPrice * (1 - this.WashPriceRange))
                {
                    return false;
                }
            }

            return true;
        }

        //MCTP門市有些SymbolName會出現後墜及前墜的，所以用SymbolName來洗價會接收不到，應改成SymbolExchage_SymbolName的方式比較強健。
        public void setCorrentPrice(string symbolname, double price)
        {
            // An empty or null name is ignored: no price is stored and no scan runs.
            if (string.IsNullOrEmpty(symbolname) == false)
            {
                ATPluginInterface.MTPA_MCSymbolInfo2 mcsymbolInfo2 = new ATPluginInterface.MTPA_MCSymbolInfo2();
                MCTPTools.MakeMCSymbolInfo2(ref mcsymbolInfo2, symbolname);
                // Key format is Exchange_SymbolName. WashOrder builds BrokerSymbolKey the same
                // way, so orders match incoming prices even when the raw names carry extra
                // prefixes or suffixes.
                string symbolKey = string.Format("{0}_{1}", mcsymbolInfo2.SymbolExchange, mcsymbolInfo2.SymbolName);
                SymbolPrice tempsymPrice = null;
                // An existing entry is updated in place, so SymbolName keeps the raw name from the
                // first tick for that key.
                if (SymbolPriceList.TryGetValue(symbolKey, out tempsymPrice))
                {
                    tempsymPrice.Price = price;
                }
                else
                {
                    tempsymPrice = new SymbolPrice(symbolKey, symbolname, price);
                    SymbolPriceList.Add(symbolKey, tempsymPrice);
                }

                // Every price tick triggers a full scan of the tracked orders, even when the price
                // has not changed.
                chkOrderPrice(symbolKey, price);
            }
        }

        /// <summary>
        /// Returns 0 for an empty name or a symbol with no price yet, so 0 cannot be told apart
        /// from a real zero price.
        /// </summary>
        public double GetCurrentPrice(string symbolname)
        {
            if(string.IsNullOrEmpty(symbolname) == false)
            {
                ATPluginInterface.MTPA_MCSymbolInfo2 mcsymbolInfo2 = new ATPluginInterface.MTPA_MCSymbolInfo2();
                MCTPTools.MakeMCSymbolInfo2(ref mcsymbolInfo2, symbolname);
                string symbolKey = string.Format("{0}_{1}", mcsymbolInfo2.SymbolExchange, mcsymbolInfo2.SymbolName);
                SymbolPrice tempsymPrice = null;
                if (SymbolPriceList.TryGetValue(symbolKey, out tempsymPrice))
                {
                    return tempsymPrice.Price;
                }
            }
            return 0d;
        }

        /// <summary>
        /// Same lookup as above, but it reports presence through the return value and hands out the
        /// stored SymbolPrice object itself.
        /// </summary>
        public bool GetCurrentPrice(string symbolname, out SymbolPrice sp_)
        {             
            SymbolPrice tempsymPrice = null;
            if (string.IsNullOrEmpty(symbolname) == false)
            {
                ATPluginInterface.MTPA_MCSymbolInfo2 mcsymbolInfo2 = new ATPluginInterface.MTPA_MCSymbolInfo2();
                MCTPTools.MakeMCSymbolInfo2(ref mcsymbolInfo2, symbolname);
                string symbolKey = string.Format("{0}_{1}", mcsymbolInfo2.SymbolExchange, mcsymbolInfo2.SymbolName);
                if (SymbolPriceList.TryGetValue(symbolKey, out tempsymPrice))
                {
                    sp_ = tempsymPrice;
                    return true;
                }
            }
            // On a miss or an empty name, sp_ is null.
            sp_ = tempsymPrice;
            return false;
        }

        //為了在出市場代號的地方使用
        public double getMarketPriceByExchangeSymbol(string SymbolExchange, string SymbolName)
        {
            // Skips MakeMCSymbolInfo2 and builds the key from parts the caller already has. It
            // returns 0 when no price is stored.
            string symbolKey = string.Format("{0}_{1}", SymbolExchange, SymbolName);
            SymbolPrice temp = null;
            if (SymbolPriceList.TryGetValue(symbolKey, out temp))
            {
                return temp.Price;
            }
            return 0d;
        }

        /// <summary>
        /// Removes only prices. Tracked orders stay, and are not checked again until a new price
        /// for their key arrives.
        /// </summary>
        public void CleanPrice()
        {
            this.SymbolPriceList.Clear();
        }



        /////////////////////////////////////////////////Disable Order Manage///////////////////////////////

        public SortedList<string, SymbolPrice> SymbolPriceList = new SortedList<string, SymbolPrice>();
        /// <summary>
        /// Held orders keyed by MCOrderID. SortedList.Add throws on a duplicate key, so direct adds
        /// assume the ID is new.
        /// </summary>
        public SortedList<int, WashOrder> WashOrderList = new SortedList<int, WashOrder>();
        /// <summary>
        /// Orders added while the scan runs, merged in afterwards.
        /// </summary>
        List<WashOrder> NewOrders = new List<WashOrder>();
        /// <summary>
        /// MCOrderIDs removed while the scan runs, removed afterwards.
        /// </summary>
        List<int> FinishCanceledOrders = new List<int>();
        /// <summary>
        /// Old MCOrderID to new MCOrderID, for changes requested during the scan. Only the latest
        /// request per old ID is kept.
        /// </summary>
        SortedList<int, int> waitChangOrders = new SortedList<int, int>();


        /// <summary>
        /// Latest known price for one composite key. setCorrentPrice updates it in place.
        /// </summary>
        public class SymbolPrice
        {
            public string SymbolKey;
            public string SymbolName;
            public double Price;

            public SymbolPrice(string symbolKey, string symbolname, double price)
            {
                this.SymbolKey = symbolKey;
                this.SymbolName = symbolname;
                this.Price = price;
            }
        }

        /// <summary>
        /// Outside a scan, a second order with the same MCOrderID makes Add throw.
        /// </summary>
        public void AddOrders(WashOrder washOrder)
        {
            if(washOrderFlag == true)
            {
                this.NewOrders.Add(washOrder);
            }
            else
            {
                this.WashOrderList.Add(washOrder.MCOrderID, washOrder);
            }
        }

        /// <summary>
        /// Unknown IDs are ignored.
        /// </summary>
        public void RemoveOrder(int MCOrderID)
        {
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                // Only orders in None, FullFilled or Canceled are removed. An order in any other
                // state stays tracked.
                if (temp.washOrderState == WashOrderStatus.None || temp.washOrderState == WashOrderStatus.FullFilled || temp.washOrderState == WashOrderStatus.Canceled)
                {
                    // During a scan, the removal is queued and the log line is written later, in
                    // chkOrderPrice.
                    if(washOrderFlag == true)
                    {
                        this.FinishCanceledOrders.Add(MCOrderID);
                    }
                    else
                    {
                        this.WashOrderList.Remove(MCOrderID);
                        this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("WM 移除Order {0}", MCOrderID));
                    }
                }
            }
        }

        /// <summary>
        /// Runs the cancel-and-replace for a triggered order on a new thread, then marshals the
        /// real work to the control's thread. The catch covers only the ChkForWM check and the
        /// thread start. The code run later on the other thread is outside it.
        /// </summary>
        public void SendNewOrder(WashOrder w)
        {
            try
            {
                //當送單時機與刪除時機恰巧碰在一起。
                if(!this.TradingCenter.ChkForWM(w.MCOrderID))
                {
                    // TradingCenter refused the order, for instance because it is being deleted at
                    // the same moment, so nothing is sent and the entry is dropped or queued for
                    // removal.
                    this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][MCOrderID:{2}] 委託狀態異常，洗價不送單，從洗價機移除", w.APTrderID, w.APOrderID, w.MCOrderID));
                    RemoveOrder(w.MCOrderID);
                    return;
                }

                System.Threading.ThreadStart sendOrder = delegate
                {
                    // The handle was created on the constructing thread, so from this worker
                    // thread InvokeRequired is normally true. BeginInvoke queues the work there
                    // without waiting.
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke((MethodInvoker)delegate
                        {
                            Fenvivia.APTrader trader;
                            Fenvivia.APOrder ao = default(Fenvivia.APOrder);
                            string rejectMsg = null;
                            // Kept so the broker-side ID can be remapped after placement, and so a
                            // reject can be reported against the order the strategy knows.
                            int oldAPOrderID = w.APOrderID;
                            // The order is rewritten in place before sending. Limit and Stop
                            // become Market. StopLimit becomes Limit at StopLimitPrice_. Any other
                            // type is sent unchanged.
                            switch (w.SOrder.PType_)
                            {
                                case Fenvivia.OrderPType.Limit:
                                case Fenvivia.OrderPType.Stop:
                                    w.SOrder.PType_ = Fenvivia.OrderPType.Market;
                                    break;
                                case Fenvivia.OrderPType.StopLimit:
                                    w.SOrder.PType_ = Fenvivia.OrderPType.Limit;
                                    w.SOrder.Price_ = w.SOrder.StopLimitPrice_;
                                    break;
                            }

                            // If the trader is gone, nothing is cancelled or sent, and the entry
                            // keeps the type changes made above.
                            if (this.TradingCenter.TryGetTrader(w.APTrderID, out trader) == true)
                            {
                                w.StateChange(WashOrderStatus.CancelSending);
                                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}]MarketCancelOrder 傳送中1", w.APTrderID, w.APOrderID, trader.StrategyName));

                                // The cancel is issued before the new order is placed, and no
                                // reply to it is awaited.
                                this.TradingCenter.CancelOrder(trader, w.APOrderID);

                                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}]MarketSendNewOrder 傳送中1", w.APTrderID, w.APOrderID, trader.StrategyName));
                                // Marks the outgoing order as a converted wash order for
                                // PlaceOrder and anything downstream that reads it.
                                w.SOrder.WashOrderFlag = true;
                                // PlaceOrder reports failure through rejectMsg. An empty message
                                // counts as success.
                                int newAPOrderID = this.TradingCenter.PlaceOrder(trader, ref w.SOrder, ref ao, ref rejectMsg);
                                // On success, the new ID is remapped in TradingCenter and the
                                // entry moves to NewOrderSending, which later price scans skip.
                                if (string.IsNullOrEmpty(rejectMsg))
                                {
                                    (this.TradingCenter as MCTP.BaseImplMCTP).changAPOrderID(w.MCOrderID, newAPOrderID, oldAPOrderID, false);
                                    w.APOrderID = newAPOrderID;
                                    w.StateChange(WashOrderStatus.NewOrderSending);
                                }
                                else
                                {
                                    // The reject is reported from a separate thread calling
                                    // Invoke. That delegate can run only after this callback
                                    // returns, so the rejection is delivered after the log line
                                    // below has been written.
                                    System.Threading.ThreadStart notifyReject = delegate
                                    {
                                        this.Invoke((MethodInvoker)delegate
                                        {
                                            (this.TradingCenter as MCTP.BaseImplMCTP).OnOrderState(trader, w.BrokerSymbolName, w.Acccount, oldAPOrderID, WashRejectOrderStatus, 0, 0d, 0d, "", rejectMsg);
                                        });
                                    };

                                    System.Threading.Thread rejectThread = new System.Threading.Thread(notifyReject);
                                    rejectThread.Start();
                                }
                                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}] OldAPOrderID=[{3}]", w.APTrderID, newAPOrderID, trader.StrategyName, oldAPOrderID));
                            }
                            else
                            {
                                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, "APTrader 不存在");
                            }
                        });
                    }
                    else
                    {
                        // Fallback when no marshalling is needed. The conversion, cancel and
                        // placement run directly on the calling thread.
                        Fenvivia.APTrader trader;
                        Fenvivia.APOrder ao = default(Fenvivia.APOrder);
                        string rejectMsg = null;
                        int oldAPOrderID = w.APOrderID;
                        switch (w.SOrder.PType_)
                        {
                            case Fenvivia.OrderPType.Limit:
                            case Fenvivia.OrderPType.Stop:
                                w.SOrder.PType_ = Fenvivia.OrderPType.Market;
                                break;
                            case Fenvivia.OrderPType.StopLimit:
                                w.SOrder.PType_ = Fenvivia.OrderPType.Limit;
                                w.SOrder.Price_ = w.SOrder.StopLimitPrice_;
                                break;
                        }

                        if (this.TradingCenter.TryGetTrader(w.APTrderID, out trader) == true)
                        {
                            w.StateChange(WashOrderStatus.CancelSending);
                            this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}]MarkertCancelOrder 傳送中2", w.APTrderID, w.APOrderID, trader.StrategyName));

                            this.TradingCenter.CancelOrder(trader, w.APOrderID);

                            this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}]MarkertSendNewOrder 傳送中2", w.APTrderID, w.APOrderID, trader.StrategyName));
                            int newAPOrderID = this.TradingCenter.PlaceOrder(trader, ref w.SOrder, ref ao, ref rejectMsg);
                            (this.TradingCenter as MCTP.BaseImplMCTP).changAPOrderID(w.MCOrderID, newAPOrderID, oldAPOrderID, false);
                            w.APOrderID = newAPOrderID;
                            this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}][{2}] OldAPOrderID=[{3}]", w.APTrderID, newAPOrderID, trader.StrategyName, oldAPOrderID));
                        }
                        else
                        {
                            this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, "APTrader 不存在");
                        }
                    }
                };

                // The thread is not joined. SendNewOrder returns while the send is still pending.
                System.Threading.Thread sendThread = new System.Threading.Thread(sendOrder);
                sendThread.Start();
            }
            catch (Exception e)
            {
                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}]Market SendNewOrder Exception={2}", w.APTrderID, w.APOrderID, e.Message));
            }
        }

        //---------------------------------- 洗價機 ------------------------------

        /// <summary>
        /// 檢查洗價機狀態
        /// </summary>
        /// <param name="MCOrderID"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool chkDisableOrderState(int MCOrderID, out WashOrderStatus state)
        {
            // Reports whether the ID is held here. An unknown ID gives None and false.
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                state = temp.washOrderState;
                return true;
            }
            else
            {
                state = WashOrderStatus.None;
                return false;
            }
        }

        /// <summary>
        /// isMarket comes from isSetMarlet, which setSOrder sets when a Market-type order replaces
        /// the held one.
        /// </summary>
        public bool chkDisableOrderStateWithMarket(int MCOrderID, out WashOrderStatus state, out bool isMarket)
        {
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                state = temp.washOrderState;
                isMarket = temp.isSetMarlet;
                return true;
            }
            else
            {
                state = WashOrderStatus.None;
                isMarket = false;
                return false;
            }
        }

        /// <summary>
        /// 是否允許刪單
        /// </summary>
        /// <param name="MCOrderID"></param>
        /// <returns></returns>
        public bool isAllowCancelByMC(int MCOrderID)
        {
            // Orders not held here may always be cancelled. Held ones follow their CancelByMC
            // flag.
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                return temp.CancelByMC;
            }
            return true;
        }


        /// <summary>
        /// 設定洗價機狀態
        /// </summary>
        /// <param name="MCOrderID"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public void setkDisableOrderState(int MCOrderID, WashOrderStatus state)
        {
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                // Updates that arrive earlier are ignored, so a held order's state is driven only
                // by this class until it has been sent.
                if (temp.washOrderState < WashOrderStatus.NewOrderSending)
                {
                    return; //只改已經送市價之後的委託狀態
                }

                this.TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("[{0}:{1}] WM 狀態修改 {2} to {3}", 
                    temp.APTrderID, temp.APOrderID, temp.washOrderState.ToString(), state.ToString()));
                temp.washOrderState = state;

                // FullFilled and Rejected go through RemoveOrder, which deletes only entries in
                // None, FullFilled or Canceled, and queues the deletion during a scan.
                if (state == WashOrderStatus.FullFilled || state == WashOrderStatus.Rejected)
                {
                    RemoveOrder(MCOrderID);
                }
            }
        }

        /// <summary>
        /// 修改洗價機中的Order
        /// </summary>
        /// <param name="MCOrderID"></param>
        /// <param name="newSOrder"></param>
        public void ModifyDisableOrder(int MCOrderID, Fenvivia.SNewOrder newSOrder)
        {
            // Unknown IDs are ignored. The replacement may also change the state (see
            // WashOrder.setSOrder).
            WashOrder temp;
            if (this.WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                temp.setSOrder(newSOrder);
            }
        }


        /// <summary>
        /// 清除戳單中的委託(刪單用)
        /// </summary>
        /// <param name="strMarket">國內/國外</param>
        public void CleanDisableOrders(string strMarket)
        {
            // Only the two market labels tested here filter by the trader's SymbolMarket. Any
            // other value clears every held order.
            if (strMarket == "國內" || strMarket == "國外")
            {
                Fenvivia.APTrader aptrader;
                List<int> deleteOrders = new List<int>();
                // IDs are collected first and removed after the loop, because removing during
                // enumeration would throw. Orders whose trader cannot be found are kept.
                foreach (WashOrder item in WashOrderList.Values)
                {
                    if (this.TradingCenter.TryGetTrader(item.APTrderID, out aptrader) == true)
                    {
                        string market = aptrader.SymbolMarket.ToString();
                        if ((strMarket == "國內" && (market == "台灣期貨" || market == "台灣證券"))
                            || (strMarket == "國外" && (market != "台灣期貨" && market != "台灣證券"))
                            || (strMarket == "All")
                            )
                        {
                            deleteOrders.Add(item.MCOrderID);
                        }
                    }
                }

                foreach (int id in deleteOrders)
                {
                    WashOrderList.Remove(id);
                }
                deleteOrders.Clear();
            }
            else
            {
                WashOrderList.Clear();
            }
        }


        /// <summary>
        /// Re-keys a held order after its MCOrderID changes. During a scan, the change is queued
        /// and applied at the end of chkOrderPrice.
        /// </summary>
        public void chgMCOrderID(int oldMCOrderID, int newMCOrderID)
        {
            try
            {
                WashOrder temp = null;
                if(washOrderFlag == true)
                {
                    TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("洗價檢查觸價中，替換ID排入佇列 ({0},{1})", oldMCOrderID, newMCOrderID));
                    // A second request for the same old ID replaces the first, so only the newest
                    // target is applied.
                    if (!waitChangOrders.ContainsKey(oldMCOrderID))
                    {
                        waitChangOrders.Add(oldMCOrderID, newMCOrderID);
                    }
                    else
                    {
                        waitChangOrders.Remove(oldMCOrderID);
                        waitChangOrders.Add(oldMCOrderID, newMCOrderID);
                    }
                }
                else if (this.WashOrderList.TryGetValue(oldMCOrderID, out temp))
                {
                    TradingCenter.WriteLogMsg(Fenvivia.MessageLevel.Debug, string.Format("洗價機替換ID{0} to {1}", oldMCOrderID, newMCOrderID));
                    temp.MCOrderID = newMCOrderID;
                    // Remove comes before Add so the order is never listed under both keys. If
                    // newMCOrderID already exists, Add throws: the order is left removed, and the
                    // catch logs the error.
                    this.WashOrderList.Remove(oldMCOrderID);
                    this.WashOrderList.Add(newMCOrderID, temp);
                }
            }
            catch (Exception e)
            {
                WriteToLog(Fenvivia.MessageLevel.Debug, "OCO改單替換MCOrderID Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Only the stored APOrderID changes. The MCOrderID key stays the same.
        /// </summary>
        public void ChgAPOrderID(int MCOrderID, int newAPorderID, int oldAPOrderId)
        {
            WashOrder temp = null;
            if (WashOrderList.TryGetValue(MCOrderID, out temp))
            {
                temp.APOrderID = newAPorderID;
            }
        }

        public string getCurrentOrders()
        {
            try
            {
                // The list is read only when no scan is running. During a scan, a fixed busy
                // message is returned instead.
                if(washOrderFlag == false)
                {
                    string status = "下單機洗價中的Orders：";
                    // Each entry is added as "[MCOrderID: state] | ". For example, orders 5 and 9
                    // give "[5: Submitted] | [9: None] | ".
                    for(int i=0; i<WashOrderList.Count;i++)
                    {
                        status += string.Format("[{0}: {1}] | ", WashOrderList.Values[i].MCOrderID, WashOrderList.Values[i].washOrderState);
                    }
                    return status;
                }
                else
                {
                    return "目前洗價Orders修改中";
                }
            }
            catch(Exception e)
            {
                return string.Format("取得內容  disableOrderFlag:{0}, Exception:{1}", washOrderFlag, e.Message);
            }
        }
    }

    /// <summary>
    /// One held order: its IDs, the order to send once it triggers, its composite symbol key and
    /// its wash state.
    /// </summary>
    public class WashOrder
    {
        private int MCTrderID_;
        private int APTrderID_;
        private int MCOrderID_;
        private int APOrderID_;

        /// <summary>
        /// Rewritten in place by SendNewOrder when it triggers. After that, it holds the converted
        /// type and price.
        /// </summary>
        public Fenvivia.SNewOrder SOrder;
        public int Limit2MktSecs;
        public bool CancelByMC;
        public string BrokerSymbolName;
        public string BrokerSymbolKey;
        /// <summary>
        /// Its position in the WashOrderStatus order matters. Scans skip states at or above
        /// NewOrderSending, and setkDisableOrderState ignores states below it.
        /// </summary>
        public WashOrderStatus washOrderState;
        public bool IsMCCancelRequest;
        public bool IsMcSendNewRequest;
        public string Acccount;
        public bool CancelSend;
        public bool isSetMarlet;
        public int MCTrderID
        {
            get { return this.MCTrderID_; }
        }
        public int APTrderID
        {
            get { return this.APTrderID_; }
        }
        public int MCOrderID
        {
            get { return this.MCOrderID_; }
            // Settable so chgMCOrderID and the queued re-key in chkOrderPrice can keep it equal to
            // the WashOrderList key.
            set { this.MCOrderID_ = value; }
        }
        public int APOrderID
        {
            get { return this.APOrderID_; }
            set { this.APOrderID_ = value; }
        }

        public WashOrder(int mcTraderID,int aptraderID, int mcOrderID, int aporderID, Fenvivia.SNewOrder sorder, string SymbolName, string account)
        {
            this.MCTrderID_ = mcTraderID;
            this.APTrderID_ = aptraderID;
            this.MCOrderID_ = mcOrderID;
            this.APOrderID_ = aporderID;
            this.SOrder = sorder;
            this.BrokerSymbolName = SymbolName;
            this.Acccount = account;

            // Builds the same Exchange_SymbolName key as setCorrentPrice, so price ticks find this
            // order even if the raw broker name differs.
            ATPluginInterface.MTPA_MCSymbolInfo2 mcsymbolInfo2 = new ATPluginInterface.MTPA_MCSymbolInfo2();
            MCTPTools.MakeMCSymbolInfo2(ref mcsymbolInfo2, BrokerSymbolName);
            this.BrokerSymbolKey = string.Format("{0}_{1}", mcsymbolInfo2.SymbolExchange, mcsymbolInfo2.SymbolName);
        }

        public void StateChange(WashOrderStatus newState)
        {
            this.washOrderState = newState;
        }

        public void setSOrder(Fenvivia.SNewOrder sorder)
        {
            this.SOrder = sorder;
            // A Market-type replacement moves the order to Submitted and sets isSetMarlet. Other
            // types leave the state unchanged.
            if (SOrder.PType_ == Fenvivia.OrderPType.Market)
            {
                this.washOrderState = WashOrderStatus.Submitted;
                this.isSetMarlet = true;
            }
        }

        private delegate void DisableOrderStateChage(WashOrderStatus newState);
    }

}
