/*
 * Builds small message windows with a text label and either one OK button or a Yes/No pair, plus a
 * helper that asks trading confirmations through them. Ask creates, shows modally and disposes a
 * new form on each call. Execute reuses one instance, and when it is shown modeless a user close
 * only hides it, so it can be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenvivia
{
    /// <summary>訊息視窗: 一段訊息與 確定 (或 是/否) 按鈕</summary>
    public class APMessageForm : Form
    {
        readonly Label Message_ = new Label();

        /// <summary>
        /// Public construction always gives the single OK button.
        /// </summary>
        public APMessageForm()
            : this(false)
        {
        }

        APMessageForm(bool isYesNo)
        {
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 140);
            Message_.Dock = DockStyle.Fill;
            Message_.Padding = new Padding(12);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 36;
            // A right-to-left flow puts the first added button at the right edge, so No sits to
            // the right of Yes.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            if (isYesNo)
            {
                // Button names are fixed English words while the text shown differs, so a button
                // can be found by either.
                buttons.Controls.Add(NewButton("No", "否", DialogResult.No));
                buttons.Controls.Add(NewButton("Yes", "是", DialogResult.Yes));
            }
            else
                buttons.Controls.Add(NewButton("OK", "確定", DialogResult.OK));
            Controls.Add(Message_);
            Controls.Add(buttons);
        }

        static Button NewButton(string name, string text, DialogResult result)
        {
            Button b = new Button();
            b.Name = name;
            b.Text = text;
            b.DialogResult = result;
            return b;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 非強制回應的訊息視窗關閉時只隱藏, 下次再用
            if (!Modal && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its label for the next Execute; closes by code or
                // by shutdown are not cancelled.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>顯示訊息; isModal 時等使用者按確定</summary>
        public bool Execute(string msg, string caption, bool isModal)
        {
            Text = caption;
            Message_.Text = msg;
            if (isModal)
                return ShowDialog() == DialogResult.OK;
            // Modeless display returns at once and always reports true.
            Show();
            BringToFront();
            return true;
        }

        /// <summary>強制回應的訊息 (isYesNo: 是/否)</summary>
        internal static DialogResult Ask(string caption, Icon icon, string msg, bool isYesNo)
        {
            // Disposed after ShowDialog returns; because it is shown modally, OnFormClosing lets
            // it close instead of hiding it.
            using (APMessageForm form = new APMessageForm(isYesNo))
            {
                form.Text = caption;
                form.Icon = icon;
                form.Message_.Text = msg;
                return form.ShowDialog();
            }
        }
    }

    /// <summary>下單前的平倉/反轉確認與訊息</summary>
    public class CheckOrdersDlg
    {
        readonly string Caption_;
        readonly Icon Icon_;

        public CheckOrdersDlg(string caption, Icon icon)
        {
            Caption_ = caption;
            Icon_ = icon;
        }

        /// <summary>平倉單、反轉單確認, 使用者按「是」才送出</summary>
        public bool ExcuteCloseOrder(string account, string mess, string title, int qty)
        {
            // The second line reads title, then mess and qty, for example title 平倉, mess TXF and
            // qty 2 give 平倉: TXF 2 口.
            string msg = string.Format("帳號 {0}\n{1}: {2} {3} 口\n\n確定送出?", account, title, mess, qty);
            // Only Yes returns true; No or closing the window gives false and nothing is sent.
            return APMessageForm.Ask(Caption_ + " / " + title, Icon_, msg, true) == DialogResult.Yes;
        }

        public void ExcuteShowMessage(string msg)
        {
            // The answer is ignored; the window only has OK.
            APMessageForm.Ask(Caption_, Icon_, msg, false);
        }
    }
}
