// Stand-in for WPF's MessageBox (PresentationFramework) where WPF is missing: the message goes to standard error.
namespace System.Windows
{
	public static class MessageBox
	{
		/// <summary>
		/// Unlike WPF, which shows a modal dialog, this stub only writes to standard error.
		/// </summary>
		public static void Show(string messageBoxText, string caption)
		{
			Console.Error.WriteLine(caption);
			Console.Error.WriteLine(messageBoxText);
		}
	}
}
