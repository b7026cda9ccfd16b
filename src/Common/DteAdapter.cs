using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;

namespace SyvoRix.VS10X.Common
{
    #region DTE adapter

    /// <summary>
    /// Gives a view's code Visual Studio's automation object and the options service made from it.
    /// </summary>
    internal class DteAdapter
    {
        public DTE2 DTE2 { get; private set; }

        public OptionsService OptionsService { get; private set; }

        /// <summary>
        /// The automation object is the shell's one, the same for every buffer; it is taken from the
        /// global service provider, which Visual Studio fills before any view is created.
        /// </summary>
        public DteAdapter(ITextBuffer textBuffer)
        {
            this.DTE2 = Package.GetGlobalService(typeof(SDTE)) as DTE2;
            this.OptionsService = new OptionsService(this.DTE2);
        }
    }

    #endregion
}
