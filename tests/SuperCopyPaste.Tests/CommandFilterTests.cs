/*
 * Drives the command filter through its command-target interface, with a counting next target and
 * a log of the events it raises, to pin down which commands are reported, which are handed on and
 * which are kept. xUnit builds a new instance of this class per test, so each test starts with a
 * fresh filter, counter and log.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Xunit;

namespace SyvoRix.VS10X.SuperCopyPaste.Tests
{
    public class CommandFilterTests
    {
        /// <summary>
        /// Copy, cut and paste are sent in the 97 standard command set, while Escape is sent in the
        /// 2000 set.
        /// </summary>
        private const uint _COPY = 15;
        private const uint _CUT = 16;
        private const uint _PASTE = 26;
        private const uint _ESCAPE = 0x67;

        /// <summary>
        /// The next filter of the editor's chain: it only counts the commands that reach it.
        /// </summary>
        private class NextTarget : IOleCommandTarget
        {
            public int Executed { get; private set; }

            public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
            {
                this.Executed++;
                return VSConstants.S_OK;
            }

            public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
            {
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// The constructor argument is left null; these tests use only the next target, the popup
        /// flag and the two events.
        /// </summary>
        private CommandFilter _filter = new CommandFilter(null);

        private NextTarget _next = new NextTarget();

        private List<CommandFilter.CopyPasteOperationKind> _operations = new List<CommandFilter.CopyPasteOperationKind>();

        private int _controlKeys;

        public CommandFilterTests()
        {
            this._filter.NextTarget = this._next;
            this._filter.CopyPasteOperation += (sender, e) => this._operations.Add(e.OperationKind);
            this._filter.ControlKeyPressed += (sender, e) => this._controlKeys++;
        }

        private int Exec(Guid group, uint command)
        {
            return ((IOleCommandTarget)this._filter).Exec(ref group, command, 0, IntPtr.Zero, IntPtr.Zero);
        }

        [Fact]
        public void CopyAndCutAreRecordedAndPassedOnPasteIsRecordedAndKept()
        {
            this.Exec(VsMenus.guidStandardCommandSet97, _COPY);
            this.Exec(VsMenus.guidStandardCommandSet97, _CUT);
            Assert.Equal(2, this._next.Executed);

            // Paste is recorded and answered S_OK by the filter itself; the next target's count
            // stays at 2, so the paste is not passed on.
            Assert.Equal(VSConstants.S_OK, this.Exec(VsMenus.guidStandardCommandSet97, _PASTE));
            Assert.Equal(2, this._next.Executed);

            Assert.Equal(new[] { CommandFilter.CopyPasteOperationKind.Copy, CommandFilter.CopyPasteOperationKind.Cut,
                CommandFilter.CopyPasteOperationKind.Paste }, this._operations.ToArray());
        }

        [Fact]
        public void WhileThePopupIsOpenCopyAndCutAreOnlyPassedOn()
        {
            // With the popup open, copy and cut still reach the next target but raise no
            // CopyPasteOperation.
            this._filter.PopupOpen = true;

            this.Exec(VsMenus.guidStandardCommandSet97, _COPY);
            this.Exec(VsMenus.guidStandardCommandSet97, _CUT);

            Assert.Empty(this._operations);
            Assert.Equal(2, this._next.Executed);
        }

        [Fact]
        public void EscapeIsTakenOnlyWhileThePopupIsOpen()
        {
            this._filter.PopupOpen = true;
            // Escape is taken as a control key only while the popup is open; once it closes, the
            // same command goes to the next target and raises nothing, so both counts end at 1.
            this.Exec(VsMenus.guidStandardCommandSet2K, _ESCAPE);
            Assert.Equal(1, this._controlKeys);
            Assert.Equal(0, this._next.Executed);

            this._filter.PopupOpen = false;
            this.Exec(VsMenus.guidStandardCommandSet2K, _ESCAPE);
            Assert.Equal(1, this._controlKeys);
            Assert.Equal(1, this._next.Executed);
        }

        [Fact]
        public void WithoutANextTargetAnOtherCommandIsNotSupported()
        {
            this._filter.NextTarget = null;

            // A random group gives a command the filter does not handle; with no next target to
            // hand it to, Exec returns OLECMDERR_E_NOTSUPPORTED.
            Assert.Equal((int)Constants.OLECMDERR_E_NOTSUPPORTED, this.Exec(Guid.NewGuid(), 1));
        }

        [Fact]
        public void ASubscriberThatThrowsGivesNotSupported()
        {
            this._filter.CopyPasteOperation += (sender, e) => { throw new InvalidOperationException(); };

            // A subscriber's exception does not escape Exec; the paste is reported as not
            // supported instead of S_OK.
            Assert.Equal((int)Constants.OLECMDERR_E_NOTSUPPORTED, this.Exec(VsMenus.guidStandardCommandSet97, _PASTE));
        }
    }
}
