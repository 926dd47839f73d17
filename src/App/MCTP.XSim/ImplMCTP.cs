/*
 * Exposes the simulated-trading plug-in to a COM host. ImplMCTP, registered under its ProgId,
 * hands the shared registry key, log folder, name, logo and caption to its base class, then
 * registers itself with the broker creator and calls SetProfessional, in that order.
 * PropertyWindowCLSID gives the host the CLSID of XSimPropertyDlg, the order-property dialog. That
 * dialog reuses the same registry key and caption and sets up market support with a null trading
 * center. The global BrokerCreater class only re-exposes the XSim one from the global namespace.
 */
using System;
using System.Runtime.InteropServices;

using TMCTP = MCTP;

using System.Windows.Forms;
namespace MCTP.XSim
{
    [ProgId("MCTP.XSim64")]
    [Guid("67E00E84-8CC6-4cec-BAB3-4539997BB548")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ImplMCTP : BaseImplMCTP
    {
        public const string CommonRegKey = @"Software\TS Support\MultiCharts64\TraderServer\XSim64";
        public const string AppCaption = @"模擬交易";

        public ImplMCTP()
            : base(CommonRegKey, @"C:\XSimMCTP64\Log\", "XSim", Resource.FenviviaLogo, AppCaption, false)
        {
            global::XSim.BrokerCreater.InitializeBroker(this);

            SetProfessional();
        }


        #region ## ITrader2MCTP ##
        public override string PropertyWindowCLSID
        {
            get { return XSimPropertyDlg.CLSID; }
        }
        #endregion

    }

    /// <summary>
    /// 下單屬性視窗
    /// </summary>
    [ComVisible(true)]
    [Guid("CF4E3F49-902F-4d3e-8A77-09D0CC2DEA71")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class XSimPropertyDlg : MCPropertyDlg
    {
        public const string Guid = "CF4E3F49-902F-4d3e-8A77-09D0CC2DEA71";
        /// <summary>
        /// Braced form of Guid; it has to match the class's Guid attribute so the host can create
        /// this dialog from the value PropertyWindowCLSID returns.
        /// </summary>
        public const string CLSID = "{CF4E3F49-902F-4d3e-8A77-09D0CC2DEA71}";

        public XSimPropertyDlg()
            : base(ImplMCTP.CommonRegKey, Resource.FenviviaLogo, ImplMCTP.AppCaption)
        {
            CLSID_ = CLSID;

            Cubic.CSTC.TW.MarketLoader.Initialize(null, global::XSim.BrokerCreater.MarketSupport);
        }

        #region ## ISellFuOpMCTP ##
        public string PropertyWindowCLSID
        {
            get { return CLSID; }
        }
        #endregion
    }
}

public class BrokerCreater : XSim.BrokerCreater
{
    public BrokerCreater() : base(){ }
}
