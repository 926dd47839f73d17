/*
 * A modal dialog for two groups of values: broker connection parameters, loaded from and saved
 * back to the registry through BrokerConnectionParam, and the trader's account and strategy,
 * returned as a new TraderAdditionalParams. Execute fills the text boxes and shows the dialog, and
 * on OK saves the connection and builds the result. The Connect button toggles the plugin's
 * connection, saving the typed connection values before connecting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenvivia
{
    /// <summary>
    /// 交易員參數視窗: 券商連線 (主機 address:port、帳號、密碼、管理者), 下單帳號 (分公司-帳號-子帳號) 與交易模組;
    /// 連線/斷線按鈕經由 IConnectForAccs
    /// </summary>
    public class TraderAdditionalParamsForm : Form
    {
        readonly TableLayoutPanel Fields_ = new TableLayoutPanel();
        readonly Button Connect_ = new Button();
        IConnectForAccs Plugin_;
        string CommonRegKey_;
        BrokerConnectionParam Connection_;
        LayoutType Layout_;
        bool IsOEM_;

        public TraderAdditionalParams TraderAdditionalParams { get; private set; }

        public TraderAdditionalParamsForm()
        {
            Text = "交易員參數";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 330);
            Fields_.Dock = DockStyle.Fill;
            Fields_.ColumnCount = 2;
            // Each pair is a caption and a text box whose Name is the field key, which the string
            // indexer uses to find the box; the two-column table puts caption and box side by
            // side.
            foreach (string[] f in new string[][] {
                new string[] { "Host", "主機 (address:port)" }, new string[] { "UserID", "登入帳號" },
                new string[] { "PassWD", "密碼" }, new string[] { "Manager", "XSim 管理者" },
                new string[] { "BranchID", "分公司" }, new string[] { "AcNo", "帳號" },
                new string[] { "SubAcNo", "子帳號" }, new string[] { "StrategyName", "交易模組" } })
            {
                Label label = new Label();
                label.Text = f[1];
                label.AutoSize = true;
                TextBox box = new TextBox();
                box.Name = f[0];
                box.Width = 200;
                box.UseSystemPasswordChar = f[0] == "PassWD";
                Fields_.Controls.Add(label);
                Fields_.Controls.Add(box);
            }

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 36;
            // Right-to-left flow puts Cancel at the right edge, then OK, then Connect.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            Button cancel = NewButton("Cancel", "取消");
            cancel.DialogResult = DialogResult.Cancel;
            Button ok = NewButton("OK", "確定");
            ok.DialogResult = DialogResult.OK;
            // Connect_ gets its caption and enabled state from ShowConnectState.
            Connect_.Name = "Connect";
            Connect_.Click += Connect_Click;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(Connect_);
            Controls.Add(Fields_);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        static Button NewButton(string name, string text)
        {
            Button b = new Button();
            b.Name = name;
            b.Text = text;
            return b;
        }

        string this[string field]
        {
            // Reads are trimmed; a key that matches no box makes Controls return null and the
            // access throws.
            get { return Fields_.Controls[field].Text.Trim(); }
            set { Fields_.Controls[field].Text = value ?? string.Empty; }
        }

        /// <summary>版面 (AP/AP2 與 OEM 用同一種版面)</summary>
        public void SetLayout(LayoutType layout, bool isOEM)
        {
            Layout_ = layout;
            IsOEM_ = isOEM;
        }

        /// <summary>顯示視窗; 按確定時存連線參數到登錄檔並傳回 true, TraderAdditionalParams 為輸入的參數</summary>
        public bool Execute(ulong parentHWND, IConnectForAccs plugin, TraderAdditionalParams current, string commonRegKey, bool reserved)
        {
            Plugin_ = plugin;
            CommonRegKey_ = commonRegKey;
            Connection_ = BrokerConnectionParam.Load(commonRegKey);
            this["Host"] = Connection_.Host;
            this["UserID"] = Connection_.UserID;
            this["PassWD"] = Connection_.PassWD;
            this["Manager"] = Connection_.OtherParam1;
            // With no current parameters the account fields keep whatever text they already have.
            if (current != null)
            {
                this["BranchID"] = current.BranchID;
                this["AcNo"] = current.AcNo;
                this["SubAcNo"] = current.SubAcNo;
                this["StrategyName"] = current.StrategyName;
            }
            ShowConnectState();
            // On cancel nothing more is saved and TraderAdditionalParams keeps its previous value,
            // though a Connect click may already have saved the connection.
            if (ShowDialog() != DialogResult.OK)
                return false;

            // Connection values go to the registry before the result is built.
            SaveConnection();
            TraderAdditionalParams p = new TraderAdditionalParams();
            p.BranchID = this["BranchID"];
            p.AcNo = this["AcNo"];
            p.SubAcNo = this["SubAcNo"];
            p.StrategyName = this["StrategyName"];
            TraderAdditionalParams = p;
            return true;
        }

        void SaveConnection()
        {
            Connection_.Host = this["Host"];
            Connection_.UserID = this["UserID"];
            Connection_.PassWD = this["PassWD"];
            Connection_.OtherParam1 = this["Manager"];
            Connection_.Save(CommonRegKey_);
        }

        void ShowConnectState()
        {
            Connect_.Text = Plugin_ != null && Plugin_.IsConnected ? "斷線" : "連線";
            // The button is disabled when there is no plugin, which is why Connect_Click uses
            // Plugin_ without a null check.
            Connect_.Enabled = Plugin_ != null;
        }

        void Connect_Click(object sender, EventArgs e)
        {
            if (Plugin_.IsConnected)
                Plugin_.Disconnect();
            else
            {
                // Typed connection values are saved before connecting; disconnecting saves
                // nothing.
                SaveConnection();
                Plugin_.Connect();
            }
            // Refreshes the caption from IsConnected right after the call.
            ShowConnectState();
        }
    }
}
