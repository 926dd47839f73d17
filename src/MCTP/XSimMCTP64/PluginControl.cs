/*
 * Wraps a trading plugin in a WinForms control so its calls can be rerun on the thread that
 * created the control. Each connection method calls the plugin directly and, if that throws,
 * repeats the call through Invoke. Invoke blocks until the control's thread has run the call.
 */
using System.Windows.Forms;
using ATPluginInterface;
using Fenvivia;

namespace MCTP
{
    /// <summary>插件控制</summary>
    public class PluginControl : Control, IConnectForAccs
    {
        #region 私用變數
        private MTPA_ITradingPlugin Plugin_;    //不能動
        /// <summary>
        /// Written by SyncIsConnected on the control's thread and read right after the blocking
        /// Invoke returns.
        /// </summary>
        private bool SyncIsConnectedResult_;
        #endregion
        /// <summary>建構式</summary>
        /// <param name="plugin"></param>
        public PluginControl(MTPA_ITradingPlugin plugin)
        {
            Plugin_ = plugin;
            // Invoke needs a window handle, so one is created here, binding the control to the
            // constructing thread.
            CreateHandle();
        }

        /// <summary>釋放</summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            MTPA_ITradingPlugin p = Plugin_;
            if (p != null)
            {
                // Clearing the field before releasing means later calls see null instead of a
                // released COM object.
                Plugin_ = null;
                // Only a COM runtime wrapper is released; a managed plugin is just dropped.
                if (p.GetType().IsCOMObject)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(p);
            }
            base.Dispose(disposing);
        }
        #region IS_CONNECT
        /// <summary>是否連線?</summary>
        public bool IsConnected
        {
            get
            {
                try { return Plugin_.IsConnected; }
                catch
                {
                    this.Invoke(new FnSyncIsConnected(SyncIsConnected));
                    return SyncIsConnectedResult_;
                }
            }
        }
        /// <summary>是否連線?(但跨執行緒發生,要使用此Method)</summary>
        private void SyncIsConnected()
        {
            SyncIsConnectedResult_ = Plugin_.IsConnected;
        }
        #endregion
        #region CONNECT
        /// <summary>連接</summary>
        public void Connect()
        {
            object _connectionParams = null;
            // The connection parameters are always null.
            try { Plugin_.Connect(_connectionParams); }
            catch { this.Invoke(new FnSyncConnect(SyncConnect), _connectionParams); }
        }
        /// <summary>連接(但跨執行緒發生,要使用此Method)</summary>
        /// <param name="connectionParams">連線參數</param>
        private void SyncConnect(object connectionParams)
        {
            Plugin_.Connect(connectionParams);
        }
        #endregion
        #region DISCONNECT
        /// <summary>斷線</summary>
        public void Disconnect()
        {
            try { Plugin_.Disconnect(); }
            catch { this.Invoke(new FnSyncConnect(SyncDisconnect), new object[] { null }); }
        }
        /// <summary>斷線(但跨執行緒發生,要使用此Method)</summary>
        /// <param name="n"></param>
        private void SyncDisconnect(object n)
        {
            // The unused parameter only lets this method fit the FnSyncConnect delegate.
            Plugin_.Disconnect();
        }
        #endregion
        /// <summary>連接委派</summary>
        /// <param name="connectionParams"></param>
        private delegate void FnSyncConnect(object connectionParams);
        /// <summary>是否連線委派</summary>
        private delegate void FnSyncIsConnected();
    }
}
