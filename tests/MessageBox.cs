// ConfigFiles.cs's message box, written to the console here, where WPF does not run.
namespace System.Windows { static class MessageBox { public static void Show(string text) => Console.WriteLine(text); } }
