/*
 * Declares a service interface with a fixed GUID that shows the options, plus the four color
 * themes the UI can switch between.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.InteropServices;

namespace SyvoRix.VS10X.SuperCopyPaste
{
	[
	Guid("CAF13249-2F1F-4C21-A77C-5E4BAF5E9F62")
	]
	public interface ISuperCopyPasteService
	{
		#region Public Methods

		void ShowOptions();

		#endregion
	}

	public enum SuperCopyPasteColorThemes
	{
		Grayscale,
		Red,
		Green,
		Blue
	}
}
