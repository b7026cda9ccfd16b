/*
 * Lets digit keys pick an entry while a popup is open. With PopupOpen set and no modifier held,
 * keys 1 to 9 on the top row or the numeric keypad raise KeyPressed with N1 to N9. Those keys are
 * marked handled so the editor does not type them. Any other key, a digit with a modifier, a
 * closed popup or an exception falls back to the base KeyProcessor. IsInterestedInHandledEvents
 * returns true, so keys are seen even when an earlier processor has already handled them.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Windows.Input;
using Xout = SyvoRix.VS10X.Common.Xout;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    internal class MyKeyProcessor : KeyProcessor
    {
        private IWpfTextView _textView;

        /// <summary>
        /// Set from outside and separate from CommandFilter.PopupOpen; only this flag gates digit
        /// capture here.
        /// </summary>
        public bool PopupOpen { get; set; }

        internal MyKeyProcessor(IWpfTextView textView)
        {
            this._textView = textView;
        }

        #region Interested

        public override bool IsInterestedInHandledEvents
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Preview KeyDown

        internal event EventHandler<KeyPressedEventArgs> KeyPressed;

        internal class KeyPressedEventArgs : EventArgs
        {
            public KeyKind KeyKind { get; set; }

            public KeyPressedEventArgs(KeyKind keyKind)
            {
                this.KeyKind = keyKind;
            }
        }

        /// <summary>
        /// Declared without explicit values, so N1 through N9 have underlying values 0 through 8.
        /// </summary>
        internal enum KeyKind
        {
            N1,
            N2,
            N3,
            N4,
            N5,
            N6,
            N7,
            N8,
            N9
        }

        protected void OnKeyPressed(KeyKind keyKind)
        {
            EventHandler<KeyPressedEventArgs> handler = KeyPressed;
            if (handler != null) handler(this, new KeyPressedEventArgs(keyKind));
        }

        public override void PreviewKeyDown(KeyEventArgs args)
        {
            try
            {
                if (!this.PopupOpen)
                {
                    base.PreviewKeyDown(args);
                    return;
                }

                // Modifiers must be exactly None, so Shift+1 or Ctrl+1 stay ordinary editor input.
                // Setting Handled stops the digit from being typed into the view.
                Action<KeyKind> action = (keyKind) =>
                {
                    if (args.KeyboardDevice.Modifiers == ModifierKeys.None)
                    {
                        this.OnKeyPressed(keyKind);
                        args.Handled = true;
                    }
                    else
                    {
                        base.PreviewKeyDown(args);
                    }
                };

                //https://msdn.microsoft.com/en-us/library/system.windows.input.key(v=vs.110).aspx
                switch (args.Key)
                {
                    // Main-row and keypad digits share a case so that both produce the same
                    // KeyKind.
                    case Key.D1:
                    case Key.NumPad1:
                        action(KeyKind.N1);
                        break;

                    case Key.D2:
                    case Key.NumPad2:
                        action(KeyKind.N2);
                        break;

                    case Key.D3:
                    case Key.NumPad3:
                        action(KeyKind.N3);
                        break;

                    case Key.D4:
                    case Key.NumPad4:
                        action(KeyKind.N4);
                        break;

                    case Key.D5:
                    case Key.NumPad5:
                        action(KeyKind.N5);
                        break;

                    case Key.D6:
                    case Key.NumPad6:
                        action(KeyKind.N6);
                        break;

                    case Key.D7:
                    case Key.NumPad7:
                        action(KeyKind.N7);
                        break;

                    case Key.D8:
                    case Key.NumPad8:
                        action(KeyKind.N8);
                        break;

                    case Key.D9:
                    case Key.NumPad9:
                        action(KeyKind.N9);
                        break;

                    // Keys other than digits, including Escape and Enter, are left to the base
                    // processor.
                    default:
                        base.PreviewKeyDown(args);
                        break;
                }
            }
            catch (Exception e)
            {
                // After logging, the key is still given to the base processor, so a failure does
                // not swallow input.
                Xout.LogExc(e);
                base.PreviewKeyDown(args);
            }
        }

        #endregion
    }
}
