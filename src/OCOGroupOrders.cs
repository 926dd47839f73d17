/*
 * Holds one set of OCO orders and decides which of them to send at a given market price.
 * InsertOrder numbers new orders and ModifyCheck reloads a group's members; both let setOCOOrder
 * file each order into working lists. SortAndSetSendOrders then orders those lists by the
 * trading-center settings and moves the chosen orders into SendOrders. Orders already handed over
 * are found by MC order ID in KeepOrders or SendedOrders, and OCOGrouoIDMap ties each group ID to
 * a comma-separated list of those IDs. cleanOrders empties the working lists between passes.
 */
using System;
using System.Collections.Generic;

namespace MCTP
{
	public class OCOGroupOrders
	{
		#region Constructor
		private Fenvivia.BaseTradingCenter btc_;
		/// <summary>
		/// Resting upper-side orders that cannot fill now: sell limits and buy stops above the
		/// price, or, with no price, every sell limit and buy stop.
		/// </summary>
		public List<OCOOrder> UpperOrders_ = new System.Collections.Generic.List<OCOOrder>();
		/// <summary>
		/// Resting lower-side orders: buy limits and sell stops below the price, or, with no price,
		/// every buy limit and every non-buy stop.
		/// </summary>
		public List<OCOOrder> LowerOrders_ = new System.Collections.Generic.List<OCOOrder>();
		/// <summary>
		/// Upper-side orders that would trade now: buy limits and sell stops at or above the price.
		/// </summary>
		public List<OCOOrder> UpperSendOrders = new List<OCOOrder>();
		/// <summary>
		/// Lower-side orders that would trade now: sell limits and buy stops at or below the price.
		/// </summary>
		public List<OCOOrder> LowerSendOrders = new List<OCOOrder>();
		/// <summary>
		/// Market orders land here directly. SortAndSetSendOrders never clears this list, so
		/// entries stay until cleanOrders runs.
		/// </summary>
		public List<OCOOrder> SendOrders = new List<OCOOrder>();
		/// <summary>
		/// Keyed by MC order ID and searched before SendedOrders by tryGetOCOOrder; neither table
		/// is filled in this class.
		/// </summary>
		public System.Collections.Generic.SortedList<int, OCOOrder> KeepOrders = new System.Collections.Generic.SortedList<int, OCOOrder>();
		public System.Collections.Generic.SortedList<int, OCOOrder> SendedOrders = new System.Collections.Generic.SortedList<int, OCOOrder>();

		//需紀錄OCOOrders，要做Modify/Cancel時的動作
		//OCOGroupID，tWs OrderNo合併字串
		public System.Collections.Generic.SortedDictionary<int, string> OCOGrouoIDMap = new System.Collections.Generic.SortedDictionary<int, string>();
		/// <summary>
		/// The trading center is kept only to read CommonSettings.SMART_OCO_Setting on each sort
		/// pass.
		/// </summary>
		public OCOGroupOrders(Fenvivia.BaseTradingCenter tc)
		{
			btc_ = tc;
		}
		#endregion

		#region 排序
		// 傳入OCOOrder,回傳-1, 0 , 1
		private System.Comparison<OCOOrder> OCOOrderComparion = new System.Comparison<OCOOrder>(ocoComparion);
		/// <summary>
		/// Delegates to OCOOrder.CompareTo and orders only the lists returned to callers, not the
		/// working lists.
		/// </summary>
		public static int ocoComparion(OCOOrder ocoA, OCOOrder ocoB)
		{
			return ocoA.CompareTo(ocoB);
		}
		#endregion
		/// <summary>
		/// Each order gets the next serial number and starts unsent before being filed; the sort
		/// and send choice run once, after all orders are in. The returned list holds every new
		/// order, including any whose category setOCOOrder ignores.
		/// </summary>
		public List<OCOOrder> InsertOrder(int MCTraderID, ATPluginInterface.MTPA_SOrder3[] orders,double marketPrice,string account,string brokerSymbolName,object addionalParam)
		{
			List<OCOOrder> prepairOrders = new List<OCOOrder>();
			OCOOrder ocoOrder;
			foreach (ATPluginInterface.MTPA_SOrder3 so in orders)
			{
				ocoOrder = new OCOOrder(MCTraderID, so,account,brokerSymbolName,addionalParam);
				ocoOrder.SN = orderSerialNumber = orderSerialNumber+1;
				ocoOrder.setSend(false);
				setOCOOrder(ocoOrder, marketPrice);
				prepairOrders.Add(ocoOrder);
			}
			//排序
			SortAndSetSendOrders(marketPrice);
			prepairOrders.Sort(OCOOrderComparion);
			return prepairOrders;	
		}
		/// <summary>
		/// Refiles every known member of chgOrder's group against the new price. Each
		/// comma-separated part goes through int.Parse, so a non-numeric part throws
		/// FormatException, and IDs found in neither table are skipped. setOCOOrder only appends,
		/// so entries left from an earlier pass stay beside the new ones.
		/// </summary>
		public List<OCOOrder> ModifyCheck(OCOOrder chgOrder,double marketPrice)
		{
			List<OCOOrder> toCheckList = new List<OCOOrder>();
			string toCheckStr = string.Empty;
			OCOGrouoIDMap.TryGetValue(chgOrder.OCOGroupID, out toCheckStr);
			if (!string.IsNullOrEmpty(toCheckStr))
			{
				string[] toCheckId = toCheckStr.Split(new char[] { ',' });
				if (toCheckId.Length > 0)
				{
					for (int i = 0; i < toCheckId.Length; i++)
					{
						OCOOrder ocoOrder = null;
						if (tryGetOCOOrder(int.Parse(toCheckId[i]), out ocoOrder))
						{
							toCheckList.Add(ocoOrder);
						}
					}
				}
			}
			List<OCOOrder> prepairOrders = new List<OCOOrder>();
			foreach (OCOOrder ocoOrder in toCheckList)
			{
				setOCOOrder(ocoOrder, marketPrice);
				prepairOrders.Add(ocoOrder);
			}
			//排序
			SortAndSetSendOrders(marketPrice);
			prepairOrders.Sort(OCOOrderComparion);
			return prepairOrders;
		}
		/// <summary>
		/// KeepOrders wins when an ID is in both tables; on a miss the out value is null.
		/// </summary>
		public bool tryGetOCOOrder(int mcOrderID, out OCOOrder ocoOrder)
		{
			if (KeepOrders.TryGetValue(mcOrderID, out ocoOrder))
				return true;
			else if (SendedOrders.TryGetValue(mcOrderID, out ocoOrder))
				return true;
			else
			{
				ocoOrder = null;
				return false;
			}
		}
		/// <summary>
		/// Read-and-reset: the order's isModifyChg flag is returned and cleared, so a second call
		/// gives false until the flag is set again. An unknown ID also gives false.
		/// </summary>
		public bool chkOCOisModify(int MCOrderID)
		{
			OCOOrder chgOrder = null;
			bool isChg = false;
			tryGetOCOOrder(MCOrderID, out chgOrder);
			if (chgOrder != null)
			{
				isChg = chgOrder.isModifyChg;
				chgOrder.isModifyChg = false;
				return isChg;
			}
			return false;
		}
		//排序
		private void SortOrders()
		{
			UpperOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceAscending));
			LowerOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceDescending));
		}
		#region 排序後設定要送的單
		/// <summary>
		/// Marketable lists use TradeThroughSortedType, with the upper side high price first and
		/// the lower side low price first. Resting lists use TradeNotThroughSortedType, with the
		/// upper side low first and the lower side high first. Index 0 of each list is the order
		/// sent when only one per side goes out.
		/// </summary>
		private void SortAndSetSendOrders(double marketPrice)
		{
			//Upper照SortedType排序
			//Lower照SortedType排序
			Fenvivia.SMART_OCO_SortedType sortedType = btc_.CommonSettings.SMART_OCO_Setting.TradeThroughSortedType;
			switch (sortedType)
			{
				case Fenvivia.SMART_OCO_SortedType.價格:
					UpperSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceDescending));
					LowerSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceAscending));
					break;
				case Fenvivia.SMART_OCO_SortedType.數量價格:
					UpperSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderByQtyPriceDescending));
					LowerSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderByQtPriceAscending));
					break;
				case Fenvivia.SMART_OCO_SortedType.入場價格:
					UpperSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderByEntryPriceDescending));
					LowerSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderByEntryPriceAscending));
					break;
				default:
					UpperSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceDescending));
					LowerSendOrders.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceAscending));
					break;
			}

			//UpperOrders_,LowerOrders_ 照 sortedType排序
			Fenvivia.SMART_OCO_SortedType TradeNotThroughSortedType = btc_.CommonSettings.SMART_OCO_Setting.TradeNotThroughSortedType;
			switch (TradeNotThroughSortedType)
			{
				case Fenvivia.SMART_OCO_SortedType.價格:
					UpperOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceAscending));
					LowerOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceDescending));
					break;
				case Fenvivia.SMART_OCO_SortedType.數量價格:
					UpperOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderByQtPriceAscending));
					LowerOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderByQtyPriceDescending));
					break;
				case Fenvivia.SMART_OCO_SortedType.入場價格:
					UpperOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderByEntryPriceAscending));
					LowerOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderByEntryPriceDescending));
					break;
				default:
					UpperOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceAscending));
					LowerOrders_.Sort(new System.Comparison<OCOOrder>(CompareOrderPriceDescending));
					break;
			}
			

			//是否有可以成交的,有的話把上下限可成交的兩張單 setSend
			if (marketPrice <= 0)
			{
				// With a zero or negative price, crossed resting pairs are only flagged through
				// setSend; they stay in UpperOrders_ and LowerOrders_ and are not added to
				// SendOrders.
				setAvailableOrder();
			}
			

			//可成交的單子
			if (btc_.CommonSettings.SMART_OCO_Setting.TradeThroughSendAll)
			{

				// With TradeThroughSendAll every marketable order on both sides goes out marked
				// Send_Send. Otherwise only index 0 of each side goes, keeping its Upper or Lower
				// type.
				if (UpperSendOrders.Count > 0)
				{
					foreach (OCOOrder o in UpperSendOrders)
					{
						o.setSend(true);
						o.setType(Fenvivia.SMARTOCO_OrderType.Send_Send);
						SendOrders.Add(o);
					}
					UpperSendOrders.Clear();
				}
				if (LowerSendOrders.Count > 0)
				{
					foreach (OCOOrder o in LowerSendOrders)
					{
						o.setSend(true);
						o.setType(Fenvivia.SMARTOCO_OrderType.Send_Send);
						SendOrders.Add(o);
					}
					LowerSendOrders.Clear();
				}
			}
			else//送出可以成交的第一張單
			{
				if (UpperSendOrders.Count > 0)
				{
					UpperSendOrders[0].setSend(true);
					SendOrders.Add(UpperSendOrders[0]);
					UpperSendOrders.RemoveAt(0);
				}
				if (LowerSendOrders.Count > 0)
				{
					LowerSendOrders[0].setSend(true);
					SendOrders.Add(LowerSendOrders[0]);
					LowerSendOrders.RemoveAt(0);
				}
			}
			//沒有送出任何單的話
			if (SendOrders.Count <= 0)
			{
				
				//送出不可成成交的單子
				if (btc_.CommonSettings.SMART_OCO_Setting.TradeNotThroughSendAll)
				{
					// Resting orders are used only while SendOrders is empty, and market orders or
					// entries left from before cleanOrders keep it from being empty.
					if (UpperOrders_.Count > 0)
					{
						foreach (OCOOrder o in UpperOrders_)
						{
							o.setSend(true);
							o.setType(Fenvivia.SMARTOCO_OrderType.Send_Send);
							SendOrders.Add(o);
						}
						UpperOrders_.Clear();
					}
					if (LowerOrders_.Count > 0)
					{
						foreach (OCOOrder o in LowerOrders_)
						{
							o.setSend(true);
							o.setType(Fenvivia.SMARTOCO_OrderType.Send_Send);
							SendOrders.Add(o);
						}
						LowerOrders_.Clear();
					}
				}
				else//送出不可成交的第一張單
				{
					// Under price sorting this sends the lowest upper order and the highest lower
					// order. Resting orders sent here are not converted to market.
					if (UpperOrders_.Count > 0)
					{
						UpperOrders_[0].setSend(true);
						SendOrders.Add(UpperOrders_[0]);
						UpperOrders_.RemoveAt(0);
					}
					if (LowerOrders_.Count > 0)
					{
						LowerOrders_[0].setSend(true);
						SendOrders.Add(LowerOrders_[0]);
						LowerOrders_.RemoveAt(0);
					}
				}

			}
			else//送出任何可成交的單子，用XQ盤價判斷要如何送資
			{
				// Every order in SendOrders, earlier ones included, becomes a market order. At a
				// price of 100 a limit gets LimitPrice 100, a stop or stop-limit gets StopPrice
				// 100, and isConnvertToMarket is set; market orders are written back unchanged
				// through setSOrder3.
				ATPluginInterface.MTPA_SOrder3 so;
				foreach (OCOOrder o in SendOrders)
				{
					//如果不是市價，就以XQ盤價判斷要用市價送或使用secondprice
					so = o.SOrder3;
					if (so.Category != ATPluginInterface.MTPA_OrdrCtgry.MARKET)
					{
						o.isConnvertToMarket = true;
						if (so.Category == ATPluginInterface.MTPA_OrdrCtgry.LIMIT)
						{
							so.LimitPrice = marketPrice;
						}
						else if (so.Category == ATPluginInterface.MTPA_OrdrCtgry.STOP || so.Category == ATPluginInterface.MTPA_OrdrCtgry.STOPLIMIT)
						{
							so.StopPrice = marketPrice;
						}
						so.Category = ATPluginInterface.MTPA_OrdrCtgry.MARKET;
					}
					o.setSOrder3(so);
				}
			}
		}
		/// <summary>
		/// KeepOrders, SendedOrders and the group map are left intact.
		/// </summary>
		public void cleanOrders()
		{
			LowerOrders_.Clear();
			LowerSendOrders.Clear();
			UpperOrders_.Clear();
			UpperSendOrders.Clear();
			SendOrders.Clear();
		}
		#endregion
		//回傳一個ID 方便給OCOOrder們同一群
		public int GetOCOGroupID()
		{
			// Static and pre-incremented, so group IDs start at 1 and are shared by every
			// instance.
			return OCOGroupID_ = OCOGroupID_ + 1;
		}
		//新增/修改時，把刪一張(全部)單子後的價格判斷過一次
		private void setOCOOrder(OCOOrder ocoOrder,double marketPrice)
		{
			switch (ocoOrder.SOrder3.Category)
			{
				case ATPluginInterface.MTPA_OrdrCtgry.LIMIT:
					// Only exactly zero means no price here; a negative price takes the comparison
					// branch, while SortAndSetSendOrders treats it as no price.
					if (marketPrice != 0)
					{
						if (ocoOrder.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID)
						{
							//下買單價格高於市價 = Eat Ask
							if (ocoOrder.SOrder3.LimitPrice >= marketPrice)
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
								UpperSendOrders.Add(ocoOrder);
							}
							else//下買單價格低於市價 = Bid
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
								LowerOrders_.Add(ocoOrder);
							}
						}
						else
						{
							//下賣單價格低於市價 = Hit Bid
							if (ocoOrder.SOrder3.LimitPrice <= marketPrice)
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
								LowerSendOrders.Add(ocoOrder);
							}
							else//下賣單價格高於市價 = Ask
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
								UpperOrders_.Add(ocoOrder);
							}
						}
					}
					else
					{
						// Without a price nothing counts as marketable: buys rest below, asks rest
						// above, and any other action is not filed.
						if (ocoOrder.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID)
						{
							ocoOrder.setSend(false);
							ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
							LowerOrders_.Add(ocoOrder);
						}
						else if (ocoOrder.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.ASK)
						{
							ocoOrder.setSend(false);
							ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
							UpperOrders_.Add(ocoOrder);
						}
					}
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.STOP:
				case ATPluginInterface.MTPA_OrdrCtgry.STOPLIMIT:
					if (marketPrice != 0)
					{
						if (ocoOrder.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID)
						{
							//下買單stopprice低於市價 = Eat Ask
							if (ocoOrder.SOrder3.StopPrice <= marketPrice)
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
								LowerSendOrders.Add(ocoOrder);
							}
							else//下買單stopprice高於市價 = Bid
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
								UpperOrders_.Add(ocoOrder);
							}
						}
						else
						{
							//下賣單stopprice高於市價 = Ask
							if (ocoOrder.SOrder3.StopPrice >= marketPrice)
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
								UpperSendOrders.Add(ocoOrder);
							}
							else//下賣單stopprice低於市價 = Hit Bid
							{
								ocoOrder.setSend(false);
								ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
								LowerOrders_.Add(ocoOrder);
							}
						}
					}
					else
					{
						// Without a price, buy stops rest above and every other stop below, the
						// reverse of limits.
						if (ocoOrder.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID)
						{
							ocoOrder.setSend(false);
							ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Upper);
							UpperOrders_.Add(ocoOrder);
						}
						else
						{
							ocoOrder.setSend(false);
							ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Type_Lower);
							LowerOrders_.Add(ocoOrder);
						}
					}
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.MARKET:
					ocoOrder.setSend(true);
					ocoOrder.setType(Fenvivia.SMARTOCO_OrderType.Send_Send);
					SendOrders.Add(ocoOrder);
					break;
				// Other categories are left out of every list.
				default:
					break;
			}
		}
		//把傳入的單設置到Map裡面去
		public void SetGroupIDMap(int groupId, string Orders)
		{
			// Adds or replaces, so the last call for a group wins. Orders is read back as
			// comma-separated MC order IDs such as "101,102,103".
			if (!OCOGrouoIDMap.ContainsKey(groupId))
			{
				OCOGrouoIDMap.Add(groupId, Orders);
			}
			else
			{
				OCOGrouoIDMap.Remove(groupId);
				OCOGrouoIDMap.Add(groupId, Orders);
			}
		}
		//傳入OCOGroupOrder的ID,回傳全部上/下限單
		public List<OCOOrder> GetCancelOrderList(int MCOrderID)
		{
			// Collects the other members of the order's group. With "101,102,103" and ID 102 the
			// result is 101 and 103, if both are found. The queried order and repeated IDs are
			// dropped; an unknown ID or a missing map entry gives an empty list.
			List<OCOOrder> OCOOrders = new List<OCOOrder>();
			string toCheckStr = string.Empty;

			OCOOrder ocoOrder = null;
			if (tryGetOCOOrder(MCOrderID, out ocoOrder))
			{
				OCOGrouoIDMap.TryGetValue(ocoOrder.OCOGroupID, out toCheckStr);
				if (!string.IsNullOrEmpty(toCheckStr))
				{
					string[] toCheckId = toCheckStr.Split(new char[] { ',' });
					if (toCheckId.Length > 0)
					{
						for (int i = 0; i < toCheckId.Length; i++)
						{
							OCOOrder tmpOCO = null;
							if (tryGetOCOOrder(int.Parse(toCheckId[i]), out tmpOCO))
							{
								if (tmpOCO.MCOrderID != MCOrderID && !OCOOrders.Contains(tmpOCO))
								{
									OCOOrders.Add(tmpOCO);
								}
							}
						}
					}
				}
			}
			return OCOOrders;
		}

		/// <summary>
		/// Like GetCancelOrderList, but it keeps the queried order and does not drop repeated IDs.
		/// </summary>
		public List<OCOOrder> GetSameGroupOrder(int MCOrderID)
		{
			List<OCOOrder> OCOOrders = new List<OCOOrder>();
			string toCheckStr = string.Empty;

			OCOOrder ocoOrder = null;
			if (tryGetOCOOrder(MCOrderID, out ocoOrder))
			{
				OCOGrouoIDMap.TryGetValue(ocoOrder.OCOGroupID, out toCheckStr);
				if (!string.IsNullOrEmpty(toCheckStr))
				{
					string[] toCheckId = toCheckStr.Split(new char[] { ',' });
					if (toCheckId.Length > 0)
					{
						for (int i = 0; i < toCheckId.Length; i++)
						{
							OCOOrder tmpOCO = null;
							if (tryGetOCOOrder(int.Parse(toCheckId[i]), out tmpOCO))
							{
								OCOOrders.Add(tmpOCO);

							}
						}
					}
				}
			}
			return OCOOrders;
		}

		//無市價時，找出上下兩邊價格交叉的單子設為送出
		private void setAvailableOrder()
		{
			
			// Each lower order is paired with the first unflagged upper order of the opposite side
			// whenever the lower one is a buy priced strictly above it. LimitPrice is used for
			// limits and StopPrice for everything else. A lower buy limit at 101 and an upper sell
			// limit at 100 are both flagged, and the inner scan stops; a lower order that is not a
			// buy is never paired.
			for (int i = 0; i < LowerOrders_.Count; i++)
			{
				double lowerPrice = LowerOrders_[i].SOrder3.Category == ATPluginInterface.MTPA_OrdrCtgry.LIMIT ? LowerOrders_[i].SOrder3.LimitPrice : LowerOrders_[i].SOrder3.StopPrice;
				for (int j = 0; j < UpperOrders_.Count; j++)
				{
					if (!UpperOrders_[j].isRealSend)
					{
						double upperPrice = UpperOrders_[j].SOrder3.Category == ATPluginInterface.MTPA_OrdrCtgry.LIMIT ? UpperOrders_[j].SOrder3.LimitPrice : UpperOrders_[j].SOrder3.StopPrice;
						//下單兩邊買賣方向下相反，第一單要為下買單，價格比較高，委託分別是欲吃ASK/打Bid
						if (LowerOrders_[i].SOrder3.Action != UpperOrders_[j].SOrder3.Action)
						if (LowerOrders_[i].SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID)
						{
							if (lowerPrice > upperPrice)
							{
								LowerOrders_[i].setSend(true);
								UpperOrders_[j].setSend(true);
								break;
							}
						}
					}
				}
			}
		}
		#region serialNumber
		/// <summary>
		/// Static and pre-incremented, so serial numbers start at 1, keep rising across all
		/// instances and act as the final tie-breaker in most comparers.
		/// </summary>
		private static int orderSerialNumber;
		private static int OCOGroupID_;
		private int GetSerialNumber()
		{
			return 0;
		}
		#endregion

		#region 排序方法
		/// <summary>
		/// Builds a log line such as "[SN:3] B 限價 100x2 Entry keep ConvertToMarker:False | ". The
		/// quantity comes from SOrder3.Quantity, any side other than BID prints S, and any entry
		/// type other than ENTRY prints Exit. An unlisted category prints an empty type with price
		/// 0.
		/// </summary>
		public static string ocoContent(OCOOrder o)
		{
			string orderTypeStr = string.Empty;
			string orderPrice = "0";
			int qty = o.SOrder3.Quantity;
			string entryType = o.EntryType == Fenvivia.OrderEntryType.ENTRY ? "Entry" : "Exit";
			switch (o.SOrder3.Category)
			{
				case ATPluginInterface.MTPA_OrdrCtgry.MARKET:
					orderTypeStr = "Market";
					orderPrice = "市價";
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.LIMIT:
					orderTypeStr = "限價";
					orderPrice = o.SOrder3.LimitPrice.ToString();
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.STOP:
					orderTypeStr = "停止";
					orderPrice = o.SOrder3.StopPrice.ToString();
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.STOPLIMIT:
					orderTypeStr = "停止限價";
					orderPrice = o.SOrder3.StopPrice.ToString() + "/" + o.SOrder3.LimitPrice.ToString();
					break;
				default:
					break;
			}
			return string.Format("[SN:{0}] {1} {2} {3}x{4} {5} {6} ConvertToMarker:{7} | ", o.SN, o.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID ? "B" : "S", orderTypeStr, orderPrice, qty, entryType, o.isRealSend ? "send" : "keep", o.isConnvertToMarket);
		}
		/// <summary>
		/// Same layout with the MC order ID added and no send state or conversion flag; the
		/// quantity comes from o.Qty.
		/// </summary>
		public static string ocoContent2(OCOOrder o)
		{
			string orderTypeStr = string.Empty;
			string orderPrice = "0";
			int qty = o.Qty;
			string entryType = o.EntryType == Fenvivia.OrderEntryType.ENTRY ? "Entry" : "Exit";
			switch (o.SOrder3.Category)
			{
				case ATPluginInterface.MTPA_OrdrCtgry.MARKET:
					orderTypeStr = "Market";
					orderPrice = "市價";
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.LIMIT:
					orderTypeStr = "限價";
					orderPrice = o.SOrder3.LimitPrice.ToString();
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.STOP:
					orderTypeStr = "停止";
					orderPrice = o.SOrder3.StopPrice.ToString();
					break;
				case ATPluginInterface.MTPA_OrdrCtgry.STOPLIMIT:
					orderTypeStr = "停止限價";
					orderPrice = o.SOrder3.StopPrice.ToString() + "/" + o.SOrder3.LimitPrice.ToString();
					break;
				default:
					break;
			}
			return string.Format("[SN:{0}] [MC:{1}] {2} {3} {4}x{5} {6} | ", o.SN,o.MCOrderID, o.SOrder3.Action == ATPluginInterface.MTPA_OrdrActn.BID ? "B" : "S", orderTypeStr, orderPrice, qty, entryType);
		}
		/// <summary>
		/// Returns 0, -1 or 1 when either side is null, so nulls sort first. The value -2 means
		/// both are present and the caller must compare fields.
		/// </summary>
		private static int checkNull(OCOOrder x, OCOOrder y)
		{
			if (x == null)
			{
				//x y 都沒有東西、兩者相等。
				if (y == null)
				{
					return 0;
				}
				else//x為空y有東西  對大小相反的指x<y
				{
					return -1;
				}
			}
			//x有東西y為空  對大小相反的指x>y
			if (y == null)
			{
				return 1;
			}
			return -2;


		}
		//回傳值(-1,0,1)
		#region 價格-升序
		private static int CompareOrderPriceAscending(OCOOrder x, OCOOrder y)
		{
			// Sorts by price ascending, then larger quantity first (the comparison is negated),
			// then entry type, then SN. Two orders at 100 with quantities 3 and 5 put the 5 first.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 價格-降序
		private static int CompareOrderPriceDescending(OCOOrder x, OCOOrder y)
		{
			// Only the price step is negated, so quantity, entry type and SN break ties as in the
			// ascending version.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return -tmp;
			}
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 數量、價格-升序
		private static int CompareOrderByQtPriceAscending(OCOOrder x, OCOOrder y)
		{
			// Quantity decides first, larger before smaller, then price ascending, entry type and
			// SN.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			//先數量排序
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 數量、價格-降序
		private static int CompareOrderByQtyPriceDescending(OCOOrder x, OCOOrder y)
		{
			// Also puts the larger quantity first and reverses only the price step, so both sides
			// put the biggest order at index 0.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			//先數量排序
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return -tmp;
			}

			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 入場價格-升序
		private static int CompareOrderByEntryPriceAscending(OCOOrder x, OCOOrder y)
		{
			// Entry type decides first, then price ascending, larger quantity and SN.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			//先入場排序
			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}

			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 入場價格-降序
		private static int CompareOrderByEntryPriceDescending(OCOOrder x, OCOOrder y)
		{
			// Entry type first, then price descending, larger quantity and SN.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			//先入場排序
			tmp = x.EntryType.CompareTo(y.EntryType);
			if (tmp != 0)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);

			if (tmp != 0)
			{
				return -tmp;
			}

			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}

			return x.SN.CompareTo(y.SN);
		}
		#endregion
		#region 單號-升序
		private static int CompareOrderBySN(OCOOrder x, OCOOrder y)
		{
			// SN first; price, quantity and entry type matter only when two SNs are equal.
			int tmp = checkNull(x, y);
			if (tmp != -2)
			{
				return tmp;
			}
			//單號排序
			tmp = x.SN.CompareTo(y.SN);
			if (tmp != 0)
			{
				return tmp;
			}
			double xp = x.Price;
			double yp = y.Price;
			tmp = xp.CompareTo(yp);
			if (tmp != 0)
			{
				return tmp;
			}
			tmp = -x.Qty.CompareTo(y.Qty);
			if (tmp != 0)
			{
				return tmp;
			}
			return x.EntryType.CompareTo(y.EntryType);
		}
		#endregion
		#endregion
	}
}
