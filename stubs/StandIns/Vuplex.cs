/*
 * Stand-in for the Vuplex web view: it keeps and prints every script it is sent (a script of many
 * lines only by its length), and HandleMessageEmitted says when a page message is passed on.
 */
using System.Runtime.CompilerServices;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void ExecuteJavaScript(string javaScript, Action<string>? resultCallback);
    }

    public sealed class CanvasWebViewPrefab
    {
        public IWebView WebView { get; } = new Internal.BaseWebView();
    }
}

namespace Vuplex.WebView.Internal
{
    public class BaseWebView : IWebView
    {
        private readonly List<string> _sent = new();

        public IReadOnlyList<string> Sent { get { lock (_sent) return _sent.ToList(); } }

        public void ExecuteJavaScript(string javaScript, Action<string>? resultCallback)
        {
            lock (_sent) _sent.Add(javaScript);
            Console.WriteLine(javaScript.Contains('\n')
                ? $"page <- a script of {javaScript.Length} characters"
                : "page <- " + javaScript);
        }

        public void ClearSent()
        {
            lock (_sent) _sent.Clear();
        }

        /// <summary>The bridge calls this with each message the page posts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) =>
            Console.WriteLine("page message passed on: " + serializedMessage);
    }
}
