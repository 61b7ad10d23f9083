/*
 * Adds a full-screen mode for HTML5 videos in a GeckoWebBrowser by moving the video into a fixed
 * black overlay in the page and moving the browser control into a borderless, maximized, topmost
 * form. Init hooks the browser's navigation, key and DOM-loaded events. Each navigation registers
 * the "FS" message listener and runs a bundled script, and each loaded document gets the overlay
 * markup plus a button beside each video that has controls. An "FS" message with a tag name enters
 * full screen; an empty one closes the form, whose closing handler undoes the changes and hides
 * it. The Origin fields and PlaceHolder carry state from entry to exit.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Gecko
{
    public sealed class FullscreenAPI
    {
        // Shorten JS code
        private const string BTNSPAN = "<span class='fs_sp fs_bt' onclick='RequestFS(this.parentElement)'></span>";
        /// <summary>
        /// The same click handler sits inside the overlay, so there its parentElement is the fs_fr
        /// div itself.
        /// </summary>
        private const string ESCSPAN = "<span class='fs_sp fs_es' onclick='RequestFS(this.parentElement)'></span>";
        /// <summary>
        /// Sizes both buttons, pins the in-overlay button to the bottom right, and defines the fade
        /// animation used by EXITDIV, which holds 0.7 opacity until 80% and then fades to 0.
        /// </summary>
        private const string TAGSTYLE = "<style>.fs_fr,.fs_fr *{border:1px dashed orange}span.fs_sp{width:28px;height:28px;}span.fs_bt{display:inline-block;margin-left:-32px;margin-bottom:6px}span.fs_es{position:absolute;bottom:4px;right:8px}@keyframes fade{0%{opacity:.7;}80%{opacity:.7}100%{opacity:0}}</style>";
        /// <summary>
        /// Full-window black overlay, hidden with display:none until FS_Event clears it; its id
        /// fs_fr is what AddFullScreenSupport tests to avoid injecting twice.
        /// </summary>
        private const string FRAMEDIV = "<div id=fs_fr style='background:black;position:fixed;top:0;left:0;width:100%!important;height:100%!important;display:none'>";
        /// <summary>
        /// Centered hint that starts transparent and runs the 3s fade animation once, so it shows
        /// briefly on entry.
        /// </summary>
        private const string EXITDIV = "<div style='position:absolute;top:0;left:0;width:40%;height:80px;margin:10% 30%;border-radius:10px;padding-top:20px;background:whitesmoke;font:sans-serif;text-align:center;font-size:40px;opacity:0;animation:fade 3s'>Full screen mode - press Esc to exit</div>";
        /// <summary>
        /// The closing tag ends FRAMEDIV, so ESCSPAN and EXITDIV sit inside the overlay; FS_Event
        /// later inserts the video before them as the overlay's first child.
        /// </summary>
        private const string FULLDIV = TAGSTYLE + FRAMEDIV + ESCSPAN + EXITDIV + "</div>";
        private GeckoWebBrowser _Gecko;

        private GeckoWebBrowser Gecko
        {
            get
            {
                return _Gecko;
            }

            // Detaches the three handlers from the old browser before attaching them to the new
            // one, so swapping browsers leaves no stale subscriptions; removal works with fresh
            // delegate instances because delegates compare equal by target and method.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var NavigatedHandler = new EventHandler<GeckoNavigatedEventArgs>(Gecko_Navigated);
                var KeyDownHandler = new PreviewKeyDownEventHandler(Gecko_PreviewKeyDown);
                var ContentLoadedHandler = new EventHandler<DomEventArgs>(Gecko_DOMContentLoaded);
                GeckoWebBrowser Browser = _Gecko;
                if (Browser != null)
                {
                    Browser.Navigated -= NavigatedHandler;
                    Browser.PreviewKeyDown -= KeyDownHandler;
                    Browser.DOMContentLoaded -= ContentLoadedHandler;
                }

                _Gecko = value;
                Browser = _Gecko;
                if (Browser != null)
                {
                    Browser.Navigated += NavigatedHandler;
                    Browser.PreviewKeyDown += KeyDownHandler;
                    Browser.DOMContentLoaded += ContentLoadedHandler;
                }
            }
        }

        private Form _FullForm;

        private Form FullForm
        {
            get
            {
                return _FullForm;
            }

            // Same detach-then-attach pattern for FormClosing, so the exit logic follows whichever
            // form is assigned.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var ClosingHandler = new FormClosingEventHandler(FullForm_FormClosing);
                Form Current = _FullForm;
                if (Current != null)
                {
                    Current.FormClosing -= ClosingHandler;
                }

                _FullForm = value;
                Current = _FullForm;
                if (Current != null)
                {
                    Current.FormClosing += ClosingHandler;
                }
            }
        }

        /// <summary>
        /// State saved by FS_Event on entry and read by FullForm_FormClosing on exit: the browser's
        /// original parent and index, the video's original inline style, and the span marking where
        /// the video was taken from.
        /// </summary>
        private Control OriginParent;
        private int OriginIndex;
        private string OriginStyle;
        private GeckoHtmlElement PlaceHolder;

        // Functions
        private void AddFullScreenSupport()
        {
            // Injects FULLDIV into document and fullscreen buttons on html5 video elements
            if (Gecko.Document != null && Gecko.Document.GetElementById("fs_fr") == null)
            {
                // Appended after the body, inside the root element, so the overlay is outside the
                // page's own content.
                Gecko.Document.Body.InsertAdjacentHTML("afterEnd", FULLDIV);
                GeckoHtmlElement[] Videos = Support.QueryXPathAll(Gecko.Document, "//video[@controls]");
                for (int Index = 0; Index <= Videos.Length - 1; Index = checked(Index + 1))
                {
                    GeckoHtmlElement Video = Videos[Index];
                    // Skips videos already wrapped by an earlier pass, so each video gets one
                    // button.
                    if (Operators.CompareString(Video.Parent.GetAttribute("name"), "fs_wr", false) != 0)
                    {
                        GeckoHtmlElement Wrapper = Gecko.Document.CreateHtmlElement("span");
                        Wrapper.SetAttribute("name", "fs_wr");
                        // The wrapper takes the video's position first and the video is then moved
                        // into it, keeping its place in the page; the button goes after the video.
                        Video.ParentElement.InsertBefore(Wrapper, Video);
                        Wrapper.AppendChild(Video);
                        Wrapper.InsertAdjacentHTML("beforeEnd", BTNSPAN);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for "FS" messages from page script. The compare is positive for any non-empty
        /// tag name and zero for an empty one, which takes the exit path.
        /// </summary>
        private void FS_Event(string TagName)
        {
            // Occurs when enter or exit button is clicked, empty string is exit
            if (Operators.CompareString(TagName, "", false) > 0)
            {
                SetScrollValue("hidden");
                // hide scrollbar
                GeckoHtmlElement Frame = FS_FR();
                // get iframe
                System.Drawing.Size ScreenSize = Screen.PrimaryScreen.Bounds.Size;
                // get primary screen size
                GeckoHtmlElement Video = Support.QueryXPath(Gecko.Document, $"//{TagName}[@pp_fs]/descendant::video");
                // find video
                double AspectRatio = Video.ClientWidth / (double)Video.ClientHeight;
                // get aspect ratio
                PlaceHolder = (GeckoHtmlElement)Video.OwnerDocument.CreateElement("span");
                // create placeholder
                PlaceHolder.Id = "fs_ph";
                // The placeholder takes the video's exact spot so exit can swap the video back
                // with ReplaceChild; the video is the first one under an element of the given tag
                // name that carries a pp_fs attribute.
                Video.ParentElement.ReplaceChild(PlaceHolder, Video);
                // insert placeholder to come back
                double VideoWidth = ScreenSize.Height * AspectRatio;
                // Saved before the style is cleared so FullForm_FormClosing can restore it.
                OriginStyle = Video.GetAttribute("style");
                // Get inital style of video
                Video.SetAttribute("style", "");
                // Height fills the screen and width keeps the aspect ratio: a 640x360 video on a
                // 1080-pixel-high screen gets 1080 * 1.777… = 1920px; the min values stop page CSS
                // from shrinking it.
                Video.Style.SetPropertyValue("height", $"{ScreenSize.Height}px");
                Video.Style.SetPropertyValue("min-height", $"{ScreenSize.Height}px");
                Video.Style.SetPropertyValue("width", $"{VideoWidth}px");
                Video.Style.SetPropertyValue("min-width", $"{VideoWidth}px");
                // resize video
                Video.SetAttribute("onmousemove", "this.controls=true");
                // safari overlaps when not in iframe
                Frame.InsertBefore(Video, Frame.FirstChild);
                // Showing the overlay with the largest 32-bit z-index puts it above other
                // positioned page content.
                Frame.Style.SetPropertyValue("display", "");
                Frame.Style.SetPropertyValue("z-index", "2147483647");
                Frame = null;
                // free iframe
                if (FullForm == null)
                {
                    FullForm = new Form();
                }

                // Parent and index are recorded before the move, because adding the browser to
                // FullForm's controls removes it from its original parent.
                OriginParent = Gecko.Parent;
                OriginIndex = OriginParent.Controls.IndexOf(Gecko);
                FullForm.Controls.Add(Gecko);
                FullForm.Show();
            }
            else
            {
                // Exit goes through Close so FormClosing does the restore in one place; that
                // handler cancels the close, so the form is only hidden.
                FullForm.Close(); 
                // exit
            }
        }

        /// <summary>
        /// Looks up the overlay by id; null if the current document has none.
        /// </summary>
        private GeckoHtmlElement FS_FR()
        {
            return (GeckoHtmlElement)Gecko.Document.GetElementById("fs_fr");
        }

        private void FullForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Resize video back to origional size
            SetScrollValue("");
            GeckoHtmlElement Frame = FS_FR();
            Frame.Style.SetPropertyValue("z-index", "0");
            Frame.Style.SetPropertyValue("display", "none");
            Support.FirstElement(Frame).RemoveAttribute("onmousemove");
            Support.FirstElement(Frame).SetAttribute("style", OriginStyle);
            // Only videos inside an fs_wr wrapper came from the controls query, so a video from
            // anywhere else loses the controls attribute that the mousemove hook may have turned
            // on.
            if (Operators.CompareString(PlaceHolder.ParentElement.GetAttribute("name"), "fs_wr", false) != 0)
            {
                Support.FirstElement(Frame).RemoveAttribute("controls");
            }
            // FirstChild is the video because FS_Event inserted it before the overlay's own spans.
            PlaceHolder.ParentElement.ReplaceChild(Frame.FirstChild, PlaceHolder);
            Frame = null;
            // Add then SetChildIndex returns the browser to its old place among its siblings,
            // which affects docking and z-order.
            OriginParent.Controls.Add(Gecko);
            OriginParent.Controls.SetChildIndex(Gecko, OriginIndex);
            FullForm.Hide();
            // Cancelling keeps the form alive and only hidden, so the same instance, with its
            // FormClosing hook and settings, is reused on the next entry.
            e.Cancel = true;
        }

        /// <summary>
        /// An empty value clears the inline overflow so the page's stylesheets apply again; it is
        /// set on both body and root element because either can own the page scrollbar.
        /// </summary>
        private void SetScrollValue(string Value)
        {
            Gecko.Document.Body.Style.SetPropertyValue("overflow", Value);
            ((GeckoHtmlElement)Gecko.Document.DocumentElement).Style.SetPropertyValue("overflow", Value);
        }

        private void Gecko_Navigated(object sender, GeckoNavigatedEventArgs e)
        {
            // Check for Event
            Gecko.RemoveMessageEventListener("FS");
            // Removed first so repeated navigations leave a single listener; the bundled script
            // runs again because each navigation loads a new page.
            Gecko.AddMessageEventListener("FS", FS_Event);
            Support.ExecScript(Gecko.Window, My.Resources.Resources.fullscreen_min);
        }

        private void Gecko_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (FullForm.Visible && e.KeyCode == Keys.Escape)
            {
                // Escape is handed to the page's RequestFS, the same function the overlay button
                // calls, rather than closing the form directly.
                Support.ExecScript(Gecko.Window, "RequestFS()");
            }
        }

        /// <summary>
        /// Call after construction with the browser to manage; assigning Gecko hooks its events,
        /// and the immediate injection covers a document that is already loaded.
        /// </summary>
        public void Init(GeckoWebBrowser Browser)
        {
            Gecko = Browser;
            AddFullScreenSupport();
        }

        public FullscreenAPI()
        {
            FullForm = new Form();
            FullForm.BackColor = System.Drawing.Color.Black;
            FullForm.FormBorderStyle = FormBorderStyle.None;
            FullForm.WindowState = FormWindowState.Maximized;
            FullForm.TopMost = true;
            // This preference lives in Gecko's user preferences, which apply to the whole Gecko
            // runtime, not only this browser.
            GeckoPreferences.User["full-screen-api.enabled"] = true;
        }

        private void Gecko_DOMContentLoaded(object sender, DomEventArgs e)
        {
            // Runs on every DOM load; the fs_fr check inside makes repeated calls add nothing.
            AddFullScreenSupport();
        }
    }
}
