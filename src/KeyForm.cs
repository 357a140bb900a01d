/*
 * A modal dialog for entering the controller key. The key is shown masked in a text box prefilled
 * with the current value, with a toggle to reveal it, a copy-to-clipboard button, Save and Cancel.
 * The caller reads ControllerKey after an OK result; the form itself neither stores nor encrypts
 * the key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WebsiteViewControllerApp
{
    internal sealed class KeyForm : Form
    {
        private readonly TextBox input = new TextBox();
        /// <summary>
        /// Returns the text box contents exactly as typed, with no trimming. A whitespace-only key
        /// cannot reach OK through Save.
        /// </summary>
        internal string ControllerKey { get { return input.Text; } }

        internal KeyForm(string current)
        {
            Text = "设置控制密钥"; Width = 440; Height = 260; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 10F);
            var note = new Label { Text = "控制密钥只会以 Windows DPAPI 密文保存在本机。", AutoSize = true, Location = new Point(20, 20) };
            // The key starts masked; the CheckBox below is the only way to reveal it.
            input.Location = new Point(20, 58); input.Width = 382; input.UseSystemPasswordChar = true; input.Text = current;
            var show = new CheckBox { Text = "显示密钥", AutoSize = true, Location = new Point(20, 101) };
            var copy = new Button { Text = "复制密钥", Width = 100, Height = 32, Location = new Point(120, 94) };
            var copyStatus = new Label { Text = "", AutoSize = true, ForeColor = Color.FromArgb(97, 115, 109), Location = new Point(20, 139) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 82, Height = 32, Location = new Point(230, 170) };
            var save = new Button { Text = "保存", Width = 82, Height = 32, Location = new Point(320, 170) };
            show.CheckedChanged += (s, e) => input.UseSystemPasswordChar = !show.Checked;
            copy.Click += (s, e) => {
                // Blank or whitespace input is reported and nothing reaches the clipboard.
                if (string.IsNullOrWhiteSpace(input.Text)) {
                    MessageBox.Show(this, "当前没有可复制的控制密钥。", "提示");
                    return;
                }
                // Clipboard.SetText can throw when the clipboard is unavailable. The message box
                // shows the error instead of letting it escape the handler.
                try {
                    Clipboard.SetText(input.Text);
                    copyStatus.Text = "已复制到剪贴板；使用后建议清空剪贴板。";
                } catch (Exception exc) {
                    MessageBox.Show(this, "复制失败：" + exc.Message, "错误");
                }
            };
            // The OK result is set only for a non-blank key, so a blank key keeps the dialog open.
            // A button-level OK result would not do: Mono closes a modal form as soon as it is set.
            save.Click += (s, e) => { if (string.IsNullOrWhiteSpace(input.Text)) { MessageBox.Show(this, "请输入控制密钥。", "提示"); return; } DialogResult = DialogResult.OK; };
            // Enter runs the save handler, including its blank check. Esc uses the cancel button,
            // whose Cancel result closes the dialog.
            AcceptButton = save; CancelButton = cancel;
            Controls.AddRange(new Control[] { note, input, show, copy, copyStatus, cancel, save });
        }
    }
}
