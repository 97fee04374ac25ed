// Silverlight stand-in: the bridge to the page that embeds the plug-in. A call into the page's
// script prints "page: NAME(ARGS)", an eval "page: eval SCRIPT"; the page's elements take styles and show nothing.
using System.Collections.Generic;
using System.Net;
using System.Windows.Interop;

namespace System.Windows.Browser
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptableTypeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScriptableMemberAttribute : Attribute { }

    public static class HttpUtility
    {
        public static string UrlEncode(string s) => WebUtility.UrlEncode(s);
    }

    public static class HtmlPage
    {
        internal static readonly Dictionary<string, object> Scriptable = new Dictionary<string, object>();
        public static HtmlDocument Document { get; internal set; }
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static void RegisterScriptableObject(string scriptKey, object instance) => Scriptable[scriptKey] = instance;
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }
        public HtmlElement GetElementById(string id) => new HtmlElement();
    }

    public class HtmlElement
    {
        public void SetStyleAttribute(string name, string value) { }
    }

    public class HtmlWindow
    {
        /// <summary>
        /// Always returns null here, unlike Silverlight, which returns the script function's
        /// result.
        /// </summary>
        public object Invoke(string name, params object[] args)
        {
            SilverlightHost.Say("page: " + name + "(" + string.Join(", ", args) + ")");
            return null;
        }

        public object Eval(string code)
        {
            SilverlightHost.Say("page: eval " + code);
            return null;
        }
    }
}
