using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using Xout = SyvoRix.VS10X.Common.Xout;

namespace SyvoRix.VS10X.SuperCopyPaste
{
    /// <summary>
    /// Ordered before the standard keyboard processor so digit keys can be taken before they are
    /// typed into the document.
    /// </summary>
    [Export(typeof(IKeyProcessorProvider))]
    [ContentType("text")] // MSDN : A ContentTypeAttribute that identifies which content type must be affected for this keyboard intercept. Must not be null.
    [TextViewRole(PredefinedTextViewRoles.Document)] // MSDN : A TextViewRoleAttribute that identifies which text view roles must be affected for this keyboard intercept. Must not be null
    [Name("CS10SuperCopyPasteKeyProcessor")]
    [Order(Before = "VisualStudioKeyboardProcessor")]
    sealed class KeyProcessorFactory : IKeyProcessorProvider
    {
        /// <summary>
        /// One processor per view is kept in the view's property bag, so later calls for that view
        /// return the same instance.
        /// </summary>
        public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            try
            {
                // On failure null is returned after logging, and the view runs without this
                // processor.
                return wpfTextView.Properties.GetOrCreateSingletonProperty<MyKeyProcessor>(typeof(MyKeyProcessor), () => { return new MyKeyProcessor(wpfTextView); });
            }
            catch (Exception e)
            {
                Xout.LogExc(e);
                return null;
            }
        }
    }
}
