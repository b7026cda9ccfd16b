/*
 * Checks the options and the options dialog against the real HKEY_CURRENT_USER key. The tests
 * therefore write the user's actual settings, and each test saves the values it later reads back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyvoRix.VS10X.SuperCopyPaste.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void SavedOptionsLoadBackAndANewThemeIsAnnounced()
        {
            SuperCopyPasteOptions options = new SuperCopyPasteOptions();
            List<SuperCopyPasteColorThemes> themes = new List<SuperCopyPasteColorThemes>();
            options.ThemeChanged += (sender, e) => themes.Add(e.Theme);

            options.SaveOption(SuperCopyPasteOptions.OptionKind.Theme, SuperCopyPasteColorThemes.Green);
            options.SaveOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent, false);

            // A second instance reads the values back, which shows they come from the registry and
            // not from the first object; only the Theme save raised ThemeChanged.
            SuperCopyPasteOptions loaded = new SuperCopyPasteOptions();
            Assert.Equal(SuperCopyPasteColorThemes.Green, (SuperCopyPasteColorThemes)loaded.LoadOption(SuperCopyPasteOptions.OptionKind.Theme));
            Assert.False((bool)loaded.LoadOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent));
            Assert.Equal(new[] { SuperCopyPasteColorThemes.Green }, themes.ToArray());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheDialogSavesOnOkOnly(bool ok)
        {
            SuperCopyPasteOptions options = new SuperCopyPasteOptions();
            options.SaveOption(SuperCopyPasteOptions.OptionKind.Theme, SuperCopyPasteColorThemes.Red);
            options.SaveOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent, true);
            int themeChanges = 0;
            // Subscribing after the two preset saves makes the count cover only what the dialog
            // does.
            options.ThemeChanged += (sender, e) => themeChanges++;

            using (FOptions dialog = new FOptions(options))
            {
                // Show makes the buttons visible, which PerformClick needs before it will raise
                // Click.
                dialog.Show();
                dialog.Controls.OfType<ComboBox>().Single().SelectedItem = SuperCopyPasteColorThemes.Blue;
                dialog.Controls.OfType<CheckBox>().Single().Checked = false;

                (ok ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
            }

            Assert.Equal(ok ? SuperCopyPasteColorThemes.Blue : SuperCopyPasteColorThemes.Red,
                (SuperCopyPasteColorThemes)options.LoadOption(SuperCopyPasteOptions.OptionKind.Theme));
            // OK saves the unchecked box as false, while Cancel leaves the preset true.
            Assert.Equal(!ok, (bool)options.LoadOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent));
            Assert.Equal(ok ? 1 : 0, themeChanges);
        }
    }
}
