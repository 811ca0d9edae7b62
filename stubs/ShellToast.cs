// Stand-in for the phone's toast banner: each toast is one line on standard output.
using System;

namespace Microsoft.Phone.Shell
{
    public class ShellToast
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public Uri NavigationUri { get; set; }

        public void Show()
        {
            Console.WriteLine("Toast: {0} | {1} | {2}", Title, Content, NavigationUri);
        }
    }

    public static class ToastHelper
    {
        public static void InvokeToast(Guid appId, string navigationUri, string title, string content)
        {
            Console.WriteLine("Toast {0}: {1} | {2} | {3}", appId, title, content, navigationUri);
        }
    }
}
