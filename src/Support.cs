/*
 * Gives FullscreenAPI small helpers over Gecko's DOM: XPath queries with single quotes turned into
 * double quotes, a first-child-element lookup, and script evaluation in a window that returns a
 * string either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gecko
{
    internal static class Support
    {
        internal static GeckoHtmlElement QueryXPath(GeckoDocument Document, string XPath)
        {
            try
            {
                // First throws on an empty result, so no match and any evaluation error both
                // return null.
                return (GeckoHtmlElement)Document.EvaluateXPath(Quoted(XPath)).GetNodes().First();
            }

            catch (Exception)
            {
                return null;
            }
        }

        internal static GeckoHtmlElement QueryXPath(GeckoHtmlElement Element, string XPath)
        {
            try
            {
                return (GeckoHtmlElement)Element.EvaluateXPath(Quoted(XPath)).GetNodes().First();
            }

            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike QueryXPath there is no catch here, and it returns an empty array when nothing
        /// matches.
        /// </summary>
        internal static GeckoHtmlElement[] QueryXPathAll(GeckoDocument Document, string XPath)
        {
            List<GeckoHtmlElement> QueryXPathAll = new List<GeckoHtmlElement>();
            foreach (GeckoNode Element in Document.EvaluateXPath(Quoted(XPath)).GetNodes())
            {
                QueryXPathAll.Add((GeckoHtmlElement)Element);
            }

            return QueryXPathAll.ToArray();
        }

        private static string Quoted(string XPath)
        {
            // Lets callers write XPath literals with single quotes inside C# strings: //x[@a='b']
            // becomes //x[@a="b"].
            return XPath.Replace("'", @"""");
        }

        /// <summary>
        /// Walks siblings from the first child and returns the first element node, skipping text
        /// and comment nodes; if none is an element the parent itself is returned.
        /// </summary>
        public static GeckoHtmlElement FirstElement(GeckoHtmlElement Element)
        {
            GeckoNode Node = Element.FirstChild;
            while (true)
            {
                if (Node.NodeType == NodeType.Element)
                {
                    return (GeckoHtmlElement)Node;
                }

                if (Node.NextSibling == null)
                {
                    return Element;
                }

                Node = Node.NextSibling;
            }
        }

        /// <summary>
        /// Evaluates inside an AutoJSContext that is disposed after the call; an exception's
        /// message is returned in place of a result, so callers get text in both cases.
        /// </summary>
        public static string ExecScript(GeckoWindow Window, string Script)
        {
            try
            {
                using (var Context = new AutoJSContext(Window))
                    return Context.EvaluateScript(Script).ToString();
            }

            catch (Exception Ex)
            {
                return Ex.Message;
            }
        }
    }
}
