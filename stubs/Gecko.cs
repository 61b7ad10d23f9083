// Stand-in for GeckoFX, which no registry here serves: only the members that this project calls.
// HtmlAgilityPack holds the DOM and evaluates XPath, Jint runs the scripts, and nothing is rendered.
using HtmlAgilityPack;
using Jint;
using Jint.Native.Object;
using Jint.Runtime.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace Gecko
{
    public enum NodeType { Element = 1, Text = 3, Comment = 8, Document = 9 }

    public class GeckoNode
    {
        private static readonly ConditionalWeakTable<HtmlNode, GeckoNode> Wrappers = new ConditionalWeakTable<HtmlNode, GeckoNode>();
        internal readonly HtmlNode Node;

        internal GeckoNode(HtmlNode Node) { this.Node = Node; }

        /// <summary>
        /// One wrapper a node, so that scripts see the same object each time; elements come back as GeckoHtmlElement.
        /// </summary>
        internal static GeckoNode Wrap(HtmlNode Node)
        {
            return Node == null ? null : Wrappers.GetValue(Node, Key => Key.NodeType == HtmlNodeType.Element ? new GeckoHtmlElement(Key) : Key.NodeType == HtmlNodeType.Document ? new GeckoDocument(Key) : new GeckoNode(Key));
        }

        public GeckoNode FirstChild => Wrap(Node.FirstChild);
        public GeckoNode NextSibling => Wrap(Node.NextSibling);
        public NodeType NodeType => Node.NodeType == HtmlNodeType.Element ? NodeType.Element : Node.NodeType == HtmlNodeType.Document ? NodeType.Document : Node.NodeType == HtmlNodeType.Comment ? NodeType.Comment : NodeType.Text;

        /// <summary>
        /// The document at the root of the node's tree; markup added later comes from a parser of its own.
        /// </summary>
        public GeckoDomDocument OwnerDocument
        {
            get
            {
                HtmlNode Root = Node;
                while (Root.ParentNode != null)
                {
                    Root = Root.ParentNode;
                }

                return (GeckoDomDocument)Wrap(Root);
            }
        }

        public XPathResult EvaluateXPath(string XPath) => new XPathResult((IEnumerable<HtmlNode>)Node.SelectNodes(XPath) ?? new HtmlNode[0]);
    }

    public class XPathResult
    {
        private readonly IEnumerable<HtmlNode> Nodes;

        internal XPathResult(IEnumerable<HtmlNode> Nodes) { this.Nodes = Nodes; }

        public IEnumerable<GeckoNode> GetNodes() => Nodes.Select(GeckoNode.Wrap).ToList();
    }

    public class GeckoHtmlElement : GeckoNode
    {
        internal GeckoHtmlElement(HtmlNode Node) : base(Node) { }

        public string Id { get => Node.Id; set => Node.Id = value; }
        public string LocalName => Node.Name;
        public GeckoHtmlElement Parent => (GeckoHtmlElement)Wrap(Node.ParentNode);
        public GeckoHtmlElement ParentElement => Parent;
        public CssStyleDeclaration Style => new CssStyleDeclaration(this);

        /// <summary>
        /// No layout is computed: the width and height attributes, else a video's default size.
        /// </summary>
        public int ClientWidth => Node.GetAttributeValue("width", 300);
        public int ClientHeight => Node.GetAttributeValue("height", 150);

        public string GetAttribute(string Name) => Node.Attributes[Name]?.Value;
        public void SetAttribute(string Name, string Value) => Node.SetAttributeValue(Name, Value);
        public void RemoveAttribute(string Name) => Node.Attributes.Remove(Name);

        public GeckoNode InsertBefore(GeckoNode NewChild, GeckoNode RefChild)
        {
            NewChild.Node.Remove();
            Node.InsertBefore(NewChild.Node, RefChild?.Node);
            return NewChild;
        }

        public GeckoNode AppendChild(GeckoNode NewChild) => InsertBefore(NewChild, null);

        public GeckoNode ReplaceChild(GeckoNode NewChild, GeckoNode OldChild)
        {
            InsertBefore(NewChild, OldChild);
            OldChild.Node.Remove();
            return OldChild;
        }

        /// <summary>
        /// Only afterEnd is told apart: every other position, beforeBegin and afterBegin included,
        /// appends the new nodes at the end of the element, whereas the DOM puts beforeBegin before
        /// the element and afterBegin before its first child.
        /// </summary>
        public void InsertAdjacentHTML(string Where, string Html)
        {
            var Fragment = new HtmlDocument();
            Fragment.LoadHtml(Html);
            GeckoNode Next = NextSibling;
            foreach (HtmlNode Child in Fragment.DocumentNode.ChildNodes.ToList())
            {
                if (string.Equals(Where, "afterEnd", StringComparison.OrdinalIgnoreCase))
                {
                    Parent.InsertBefore(Wrap(Child), Next);
                }
                else
                {
                    AppendChild(Wrap(Child));
                }
            }
        }

        /// <summary>
        /// Stands for the mouse: runs the onclick attribute with this element as this.
        /// </summary>
        public void Click()
        {
            var Engine = ((GeckoDocument)OwnerDocument).Window.Engine;
            Engine.Invoke(Engine.Evaluate($"(function(){{{GetAttribute("onclick")}}})"), this, new object[0]);
        }
    }

    /// <summary>
    /// The element's style attribute, read and written property by property; an empty value removes the property.
    /// </summary>
    public class CssStyleDeclaration
    {
        private readonly GeckoHtmlElement Element;

        internal CssStyleDeclaration(GeckoHtmlElement Element) { this.Element = Element; }

        public void SetPropertyValue(string Name, string Value)
        {
            var Properties = (Element.GetAttribute("style") ?? "").Split(';').Where(Part => Part.Trim() != "" && Part.Split(':')[0].Trim() != Name).ToList();
            if (Value != "")
            {
                Properties.Add($"{Name}:{Value}");
            }

            Element.SetAttribute("style", string.Join(";", Properties));
        }
    }

    public class GeckoDomDocument : GeckoNode
    {
        internal GeckoDomDocument(HtmlNode Node) : base(Node) { }

        public GeckoNode DocumentElement => Wrap(Node.SelectSingleNode("/*"));
        public GeckoNode GetElementById(string Id) => Wrap(Node.SelectSingleNode($"//*[@id='{Id}']"));
        public GeckoNode CreateElement(string TagName) => Wrap(Node.OwnerDocument.CreateElement(TagName));
        public GeckoHtmlElement CreateHtmlElement(string TagName) => (GeckoHtmlElement)CreateElement(TagName);
    }

    public class GeckoDocument : GeckoDomDocument
    {
        internal GeckoWindow Window;

        internal GeckoDocument(HtmlNode Node) : base(Node) { }

        public GeckoHtmlElement Body => (GeckoHtmlElement)Wrap(Node.SelectSingleNode("//body"));

        /// <summary>
        /// Hands a MessageEvent's data to the browser's listener for its type.
        /// </summary>
        public void DispatchEvent(IDictionary<string, object> Event)
        {
            // Only a listener added with AddMessageEventListener is reached, and an event type
            // without one does nothing; listeners added by page script never run, unlike a DOM
            // dispatch in GeckoFX.
            if (Window.Browser.Listeners.TryGetValue((string)Event["type"], out var Listener))
            {
                Listener((string)Event["data"]);
            }
        }
    }

    /// <summary>
    /// A page's script scope: a Jint engine with document and window, where element objects share Element.prototype.
    /// </summary>
    public class GeckoWindow
    {
        internal readonly GeckoWebBrowser Browser;
        internal readonly Engine Engine;

        internal GeckoWindow(GeckoWebBrowser Browser, GeckoDocument Document)
        {
            this.Browser = Browser;
            ObjectInstance ElementPrototype = null;
            Engine = new Engine(Options => Options.Interop.WrapObjectHandler = (Engine, Target, Type) =>
            {
                var Wrapper = ObjectWrapper.Create(Engine, Target, Type);
                if (Target is GeckoHtmlElement)
                {
                    Wrapper.Prototype = ElementPrototype;
                }

                return Wrapper;
            });
            Engine.SetValue("document", Document).SetValue("window", this);
            Engine.Execute("function Element(){} function MessageEvent(type,init){this.type=type;this.data=init.data}");
            ElementPrototype = Engine.Evaluate("Element.prototype").AsObject();
        }
    }

    public sealed class AutoJSContext : IDisposable
    {
        private readonly GeckoWindow Window;

        public AutoJSContext(GeckoWindow Window) { this.Window = Window; }

        public object EvaluateScript(string Script) => Window.Engine.Evaluate(Script);

        public void Dispose() { }
    }

    public class GeckoNavigatedEventArgs : EventArgs { }

    public class DomEventArgs : EventArgs { }

    /// <summary>
    /// Values set here only sit in this dictionary and change nothing, whereas GeckoFX writes them
    /// to the engine's user preferences.
    /// </summary>
    public static class GeckoPreferences
    {
        public static readonly Dictionary<string, object> User = new Dictionary<string, object>();
    }

    public class GeckoWebBrowser : Control
    {
        internal readonly Dictionary<string, Action<string>> Listeners = new Dictionary<string, Action<string>>();

        public event EventHandler<GeckoNavigatedEventArgs> Navigated;
        public event EventHandler<DomEventArgs> DOMContentLoaded;

        public GeckoDocument Document { get; private set; }
        public GeckoWindow Window { get; private set; }

        /// <summary>
        /// Loads an HTML file into a new document and window, then raises Navigated and DOMContentLoaded.
        /// </summary>
        public void Navigate(string Path)
        {
            // Both events fire before Navigate returns, whereas GeckoFX loads the page
            // asynchronously and raises them later.
            var Html = new HtmlDocument();
            Html.Load(Path);
            Document = (GeckoDocument)GeckoNode.Wrap(Html.DocumentNode);
            Window = Document.Window = new GeckoWindow(this, Document);
            Navigated?.Invoke(this, new GeckoNavigatedEventArgs());
            DOMContentLoaded?.Invoke(this, new DomEventArgs());
        }

        public void AddMessageEventListener(string Name, Action<string> Listener) => Listeners[Name] = Listener;
        public void RemoveMessageEventListener(string Name) => Listeners.Remove(Name);
    }
}
