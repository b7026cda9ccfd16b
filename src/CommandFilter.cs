/*
 * Intercepts editor commands in a text view's OLE command chain and turns some of them into events
 * for the owner. Escape (the 2K CANCEL command) is consumed and raised as ControlKeyPressed only
 * while PopupOpen is true. Copy and Cut raise CopyPasteOperation only while PopupOpen is false,
 * and are then passed on to NextTarget. Paste always raises the event and is never passed on.
 * Every other command, and every status query, goes to NextTarget, or reports
 * OLECMDERR_E_NOTSUPPORTED when there is none.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using Microsoft.VisualStudio.Shell;
using System.Windows;
using Xout = SyvoRix.VS10X.Common.Xout;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    #region Command filter

    internal class CommandFilter : IOleCommandTarget
    {
        private IWpfTextView _view;

        /// <summary>
        /// Set from outside; while true, Escape is swallowed, and Copy and Cut run without raising
        /// CopyPasteOperation.
        /// </summary>
        public bool PopupOpen { get; set; }

        /// <summary>
        /// Raised synchronously inside Exec before the next target runs, so for Copy and Cut the
        /// handlers see the state from before the command takes effect.
        /// </summary>
        internal event EventHandler<CopyPasteOperationEventArgs> CopyPasteOperation;

        protected void OnCopyPasteOperation(CopyPasteOperationKind operationKind)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            EventHandler<CopyPasteOperationEventArgs> handler = CopyPasteOperation;
            if (handler != null) handler(this, new CopyPasteOperationEventArgs(operationKind));
        }

        internal class CopyPasteOperationEventArgs : EventArgs
        {
            public CopyPasteOperationKind OperationKind { get; set; }

            public CopyPasteOperationEventArgs(CopyPasteOperationKind operationKind)
            {
                this.OperationKind = operationKind;
            }
        }

        internal enum CopyPasteOperationKind
        {
            Copy,
            Cut,
            Paste
        }

        /// <summary>
        /// Raised from Exec only with Escape, when CANCEL arrives while PopupOpen is true.
        /// </summary>
        internal event EventHandler<ControlKeyPressedEventArgs> ControlKeyPressed;

        protected void OnControlKeyPressed(ControlKeyKind keyKind)
        {
            EventHandler<ControlKeyPressedEventArgs> handler = ControlKeyPressed;
            if (handler != null) handler(this, new ControlKeyPressedEventArgs(keyKind));
        }

        internal class ControlKeyPressedEventArgs : EventArgs
        {
            public ControlKeyKind KeyKind { get; set; }

            public ControlKeyPressedEventArgs(ControlKeyKind keyKind)
            {
                this.KeyKind = keyKind;
            }
        }

        internal enum ControlKeyKind
        {
            Enter,
            Escape
        }

        /// <summary>
        /// The command target that follows this filter. When it is null, Copy and Cut still return
        /// S_OK, and other commands report OLECMDERR_E_NOTSUPPORTED.
        /// </summary>
        internal IOleCommandTarget NextTarget { get; set; }

        internal bool Added { get; set; }

        public CommandFilter(IWpfTextView view)
        {
            _view = view;
        }

        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            try
            {
                if (pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
                {
                    switch (nCmdID)
                    {
                        case (uint)VSConstants.VSStd2KCmdID.CANCEL:
                            // With the popup open, returning S_OK without forwarding keeps the
                            // editor from also acting on Escape. Otherwise the break falls through
                            // to the generic forwarding below, since the 97 group test cannot
                            // match a 2K guid.
                            if (this.PopupOpen)
                            {
                                this.OnControlKeyPressed(ControlKeyKind.Escape);
                                return VSConstants.S_OK;
                            }
                            break;
                    }
                }

                if (pguidCmdGroup == VsMenus.guidStandardCommandSet97)
                {
                    switch (nCmdID)
                    {
                        case (uint)VSConstants.VSStd97CmdID.Copy:

                            if (!this.PopupOpen) // Không tạo bản ghi
                            {
                                OnCopyPasteOperation(CopyPasteOperationKind.Copy);
                            }

                            // The event fires first and the real copy is then delegated; without a
                            // next target the command reports success although nothing is copied.
                            if (this.NextTarget != null) return this.NextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                            else return VSConstants.S_OK;

                        case (uint)VSConstants.VSStd97CmdID.Cut:

                            if (!this.PopupOpen) // Không tạo bản ghi
                            {
                                OnCopyPasteOperation(CopyPasteOperationKind.Cut);
                            }

                            if (this.NextTarget != null) return this.NextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                            else return VSConstants.S_OK;

                        case (uint)VSConstants.VSStd97CmdID.Paste:

                            // Unlike Copy and Cut, Paste is raised regardless of PopupOpen, and
                            // S_OK is returned without forwarding, so the editor's own paste does
                            // not run through this path.
                            OnCopyPasteOperation(CopyPasteOperationKind.Paste);

                            return VSConstants.S_OK;

                        default:
                            break;
                    }
                }

                // All commands not consumed above are delegated unchanged.
                if (this.NextTarget != null) return this.NextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                else return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            catch (Exception e)
            {
                // Failures, including ones thrown by the next target, are logged and reported as
                // not supported instead of propagating into the host.
                Xout.LogExc(e);
                return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
        }

        /// <summary>
        /// Status queries are only relayed, so this filter never enables or disables commands
        /// itself.
        /// </summary>
        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (this.NextTarget != null)
            {
                try
                {
                    return this.NextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
                }
                catch (Exception e)
                {
                    Xout.LogExc(e);
                    return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            else
            {
                return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
        }
    }

    #endregion
}
