/*
 * Builds a small fixed-border Windows Forms dialog entirely in code and ties it to one options
 * object. The constructor reads both stored settings into a theme list and a checkbox, and the OK
 * button's click handler writes them back through that same object. Changing the controls alone
 * touches neither the registry nor the options' subscribers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xout = SyvoRix.VS10X.Common.Xout;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    #region Options dialog

    /// <summary>
    /// The dialog the popup's icon opens: the colour theme and whether a chosen history entry
    /// becomes the current clipboard text. OK saves both, Cancel saves nothing.
    /// </summary>
    internal class FOptions : Form
    {
        #region Declare

        private SuperCopyPasteOptions _options;

        private ComboBox _comboTheme;

        private CheckBox _checkMakeHistoryCurrent;

        #endregion

        #region Constructor

        public FOptions(SuperCopyPasteOptions options)
        {
            this._options = options;

            this.Text = "Super Copy Paste Options";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Controls run from x 12 to x 288 (12 + 276, and 213 + 75 for Cancel), leaving
            // 12-pixel margins in the 300-wide client area; OK ends at 207, 6 pixels before
            // Cancel.
            this.ClientSize = new Size(300, 110);

            this._comboTheme = new ComboBox();
            this._comboTheme.DropDownStyle = ComboBoxStyle.DropDownList;
            this._comboTheme.SetBounds(12, 12, 276, 21);
            foreach (SuperCopyPasteColorThemes theme in Enum.GetValues(typeof(SuperCopyPasteColorThemes)))
            {
                this._comboTheme.Items.Add(theme);
            }
            // LoadOption returns a boxed int, and the list holds boxed enum values that never
            // equal a boxed int, so this cast is what lets an item be selected; a stored number
            // that names no theme leaves nothing selected.
            this._comboTheme.SelectedItem = (SuperCopyPasteColorThemes)options.LoadOption(SuperCopyPasteOptions.OptionKind.Theme);

            this._checkMakeHistoryCurrent = new CheckBox();
            this._checkMakeHistoryCurrent.Text = "Make the chosen history entry current";
            this._checkMakeHistoryCurrent.SetBounds(12, 42, 276, 21);
            this._checkMakeHistoryCurrent.Checked = (bool)options.LoadOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent);

            Button buttonOK = new Button();
            buttonOK.Text = "OK";
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.SetBounds(132, 76, 75, 23);
            buttonOK.Click += this._buttonOK_Click;

            Button buttonCancel = new Button();
            buttonCancel.Text = "Cancel";
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.SetBounds(213, 76, 75, 23);

            this.Controls.AddRange(new Control[] { this._comboTheme, this._checkMakeHistoryCurrent, buttonOK, buttonCancel });
            this.AcceptButton = buttonOK;
            this.CancelButton = buttonCancel;
        }

        #endregion

        #region Events

        /// <summary>
        /// The button's DialogResult closes the dialog after this handler has saved.
        /// </summary>
        private void _buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                // SaveOption raises ThemeChanged on every Theme save, even when the theme did not
                // change, so each OK recolours subscribed popups; if this save throws, the
                // checkbox value is not saved.
                this._options.SaveOption(SuperCopyPasteOptions.OptionKind.Theme, this._comboTheme.SelectedItem);
                this._options.SaveOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent, this._checkMakeHistoryCurrent.Checked);
            }
            catch (Exception ex)
            {
                Xout.LogExc(ex);
            }
        }

        #endregion
    }

    #endregion
}
