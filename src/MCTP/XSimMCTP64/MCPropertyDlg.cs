/*
 * Implements the property window and info interfaces that a trading host calls on a plugin, and
 * exposes them to COM. The first-version interface methods only report success. The version-2
 * methods first make sure one shared PluginControl exists, built from the host's plugin unless the
 * public static initializer already made it. They then either give the host a default parameter
 * object or show a settings form and write the edited parameters back to the host. The layout
 * chosen at construction decides the OEM flag passed to the form, and Writelog appends timestamped
 * lines to a per-day file while ignoring all errors.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters;
using System.Drawing;
using System.IO;
using Kway = Fenvivia;


namespace MCTP
{
    [ComVisible(true)]
    public class MCPropertyDlg : ATPluginInterface.MTPA_ITradingPluginPropertiesWindow2, ATPluginInterface.MTPA_ITradingPluginInfo, ATPluginInterface.MTPA_ITradingPluginPropertiesWindow
    {
        /// <summary>
        /// Static and shared by every dialog instance; whichever InitializePlugin overload runs
        /// first creates it, and later calls keep that instance.
        /// </summary>
        private static MCTP.PluginControl Plugin_ = null;
        private string CommonRegKey_;
        private string Caption_;
        public string CLSID_ = null;
        private Icon AppIcon_;
        /// <summary>
        /// Defaults to AP, so the three-argument constructor leaves isOEM false.
        /// </summary>
        private Kway.LayoutType FrmLayout_ = Kway.LayoutType.AP;
        private bool isOEM = false;

        public MCPropertyDlg(string commonRegKey, Icon icon, string caption)
        {
            this.CommonRegKey_ = commonRegKey;
            this.AppIcon_ = icon;
            this.Caption_ = caption;
        }
        public MCPropertyDlg(string commonRegKey, Icon icon, string caption, Kway.LayoutType frmLayout)
        {
            this.CommonRegKey_ = commonRegKey;
            this.AppIcon_ = icon;
            this.Caption_ = caption;
            this.FrmLayout_ = frmLayout;
            // Any layout other than AP or AP2 marks the dialog as OEM; the flag is later passed to
            // the form's SetLayout.
            if (this.FrmLayout_ != Kway.LayoutType.AP && this.FrmLayout_ != Kway.LayoutType.AP2)
            {
                this.isOEM = true;
            }
        }

        private void InitializePlugin(ATPluginInterface.MTPA_HOST_ITradingPlugin host)
        {
            if (MCPropertyDlg.Plugin_ == null)
            {
                // The host's plugin is cast with as, so an object that does not implement the
                // interface reaches PluginControl as null.
                MCPropertyDlg.Plugin_ = new PluginControl(host.Plugin as ATPluginInterface.MTPA_ITradingPlugin);
            }
        }
        public static void InitializePlugin(ATPluginInterface.MTPA_ITradingPlugin plugin)
        {
            if(MCPropertyDlg.Plugin_ == null)
            {
                MCPropertyDlg.Plugin_ = new PluginControl(plugin);
            }
        }

        /// <summary>
        /// Both first-version interface methods ignore their arguments and report success.
        /// </summary>
        bool ATPluginInterface.MTPA_ITradingPluginPropertiesWindow.SetDefaultProperties(ATPluginInterface.MTPA_HOST_ITradingPlugin Host, ATPluginInterface.MTPA_MCSymbolInfo MCSymbolInfo)
        {
            return true;
        }

        bool ATPluginInterface.MTPA_ITradingPluginPropertiesWindow.ShowProperties(ulong ParentHWND, ATPluginInterface.MTPA_HOST_ITradingPlugin Host, ATPluginInterface.MTPA_MCSymbolInfo MCSymbolInfo)
        {
            return true;
        }

        bool ATPluginInterface.MTPA_ITradingPluginPropertiesWindow2.SetDefaultProperties(ATPluginInterface.MTPA_HOST_ITradingPlugin Host, ATPluginInterface.MTPA_MCSymbolInfo2 _SymbolInfo)
        {
            this.InitializePlugin(Host);
            // When the host holds no parameters, or an object of another type, a new default set
            // replaces it, so the host always has a TraderAdditionalParams after this call.
            Kway.TraderAdditionalParams AdditionalParams = Host.TraderAdditionalParams as Kway.TraderAdditionalParams;
            if (AdditionalParams == null)
            {

                AdditionalParams = new Kway.TraderAdditionalParams();
            }
            Host.TraderAdditionalParams = AdditionalParams;
            return true;
        }

        bool ATPluginInterface.MTPA_ITradingPluginPropertiesWindow2.ShowProperties(ulong ParentHWND, ATPluginInterface.MTPA_HOST_ITradingPlugin Host, ATPluginInterface.MTPA_MCSymbolInfo2 _SymbolInfo)
        {
            this.InitializePlugin(Host);

            Kway.TraderAdditionalParamsForm Form = new Kway.TraderAdditionalParamsForm();
            Form.SetLayout(this.FrmLayout_, isOEM);
            // The form's title becomes the caller's caption, then " / ", then the form's own text.
            Form.Text = Caption_ + " / " + Form.Text;
            Form.Icon = AppIcon_;
            // Forces the form's control and its children to be created before Execute receives the
            // parent window handle.
            Form.CreateControl();
            // When Execute returns false, the host's parameters are left untouched and the caller
            // gets false.
            if (Form.Execute(ParentHWND, Plugin_, Host.TraderAdditionalParams as Kway.TraderAdditionalParams, CommonRegKey_, false) == false)
            {
                return false;
            }
            Host.TraderAdditionalParams = Form.TraderAdditionalParams;
            return true;
        }

        ATPluginInterface.MTPA_OrdrsProcessingBasis ATPluginInterface.MTPA_ITradingPluginInfo.OrdresProcessingBasis
        {
            get
            {
                // Always reports OPB_MARKETZERO.
                return ATPluginInterface.MTPA_OrdrsProcessingBasis.OPB_MARKETZERO;
            }
        }

        string ATPluginInterface.MTPA_ITradingPluginInfo.PropertyWindowCLSID
        {
            get
            {
                // Stays null unless a caller sets the public CLSID_ field.
                return this.CLSID_;
            }
        }
        
        public static void Writelog(string message)
        {
            // Any failure while building the path, creating the folder or writing is swallowed, so
            // logging never throws to the caller.
            try
            {
                string logPath = @"C:\BaseImp\";
                DateTime dt = DateTime.Now;
                // Month and day are zero-padded to two digits, which gives one file per calendar
                // day with names that sort in date order.
                string fileName = logPath + string.Format("ShowWindows{0}{1:00}{2:00}.log", dt.Year, dt.Month, dt.Day);
                string logstr = dt.Date.ToShortDateString() + " " + dt.TimeOfDay + " 訊息:" + message;


                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);

                }
                // The true argument opens the file for appending, so each call adds one line to
                // the day's file.
                using (StreamWriter writer = new StreamWriter(fileName, true))
                {

                    writer.WriteLine(logstr);

                }
            }
            catch (Exception)
            {

            }
        }

    }
}
