using EnvDTE80;

namespace SyvoRix.VS10X.Common
{
    #region Options service

    /// <summary>
    /// Visual Studio's options as the automation object holds them; shared by every view's sink.
    /// </summary>
    internal class OptionsService
    {
        private DTE2 _dte2;

        public OptionsService(DTE2 dte2)
        {
            this._dte2 = dte2;
        }
    }

    #endregion
}
