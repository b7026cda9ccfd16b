using System;
using Microsoft.Win32;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    #region Options

    /// <summary>
    /// The user's settings, kept in the registry under HKEY_CURRENT_USER so they outlive the session.
    /// </summary>
    public class SuperCopyPasteOptions
    {
        #region Declare

        private const string _REGISTRY_KEY = @"Software\SyvoRix\VS10X\SuperCopyPaste";

        public enum OptionKind
        {
            Theme,
            MakeHistoryCurrent
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public class ThemeChangedEventArgs : EventArgs
        {
            public SuperCopyPasteColorThemes Theme { get; set; }

            public ThemeChangedEventArgs(SuperCopyPasteColorThemes theme)
            {
                this.Theme = theme;
            }
        }

        /// <summary>
        /// Copies the delegate to a local so a subscriber removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected void OnThemeChanged(SuperCopyPasteColorThemes theme)
        {
            EventHandler<ThemeChangedEventArgs> handler = ThemeChanged;
            if (handler != null) handler(this, new ThemeChangedEventArgs(theme));
        }

        #endregion

        #region Functions

        /// <summary>
        /// Theme comes back as the stored number in a boxed int (Grayscale when nothing is stored),
        /// MakeHistoryCurrent as a boxed bool (true when nothing is stored).
        /// </summary>
        public object LoadOption(OptionKind kind)
        {
            object value = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_REGISTRY_KEY))
            {
                if (key != null)
                {
                    value = key.GetValue(kind.ToString());
                }
            }

            if (kind == OptionKind.Theme)
            {
                return value is int ? (int)value : (int)SuperCopyPasteColorThemes.Grayscale;
            }
            return value is int ? (int)value != 0 : true;
        }

        /// <summary>
        /// Both options are stored as DWORD values; a new Theme is announced at once so every open
        /// popup recolours.
        /// </summary>
        public void SaveOption(OptionKind kind, object value)
        {
            int number = kind == OptionKind.Theme ? Convert.ToInt32(value) : (Convert.ToBoolean(value) ? 1 : 0);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_REGISTRY_KEY))
            {
                key.SetValue(kind.ToString(), number, RegistryValueKind.DWord);
            }

            if (kind == OptionKind.Theme)
            {
                this.OnThemeChanged((SuperCopyPasteColorThemes)number);
            }
        }

        #endregion
    }

    #endregion
}
