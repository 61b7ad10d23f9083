/*
 * Runs FullscreenAPI against page.html in the stub browser and checks what it does to the DOM and
 * to the form that holds the browser. xUnit builds a new instance for each fact, so every test
 * starts with its own form, browser and freshly loaded page, with Init called before Navigate as
 * the example does. The helpers find elements by XPath or id and stand in for the mouse and the
 * Esc key. AssertLeft gathers every condition expected once full screen has been left, whichever
 * way it was left.
 */
using Gecko;
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins FullscreenAPI and the browser as the example does, on the example's page, with Click() for the mouse.
    /// </summary>
    public class FullscreenTests
    {
        private readonly Form MainForm = new Form();
        private readonly GeckoWebBrowser Browser = new GeckoWebBrowser();
        private readonly FullscreenAPI Api = new FullscreenAPI();
        private readonly int ScreenHeight = Screen.PrimaryScreen.Bounds.Height;

        public FullscreenTests()
        {
            // The Label goes in first so the browser sits at index 1 of MainForm.Controls;
            // AssertLeft checks that it returns to that index, not just to the same parent.
            MainForm.Controls.Add(new Label());
            MainForm.Controls.Add(Browser);
            Api.Init(Browser);
            Browser.Navigate("page.html");
        }

        private int Count(string XPath) => Browser.Document.EvaluateXPath(XPath).GetNodes().Count();
        private GeckoHtmlElement Element(string Id) => (GeckoHtmlElement)Browser.Document.GetElementById(Id);
        private GeckoHtmlElement Frame => Element("fs_fr");
        private void Click(string XPath) => ((GeckoHtmlElement)Browser.Document.EvaluateXPath(XPath).GetNodes().First()).Click();

        private void PressEsc()
        {
            // 0x100 is the Windows WM_KEYDOWN message, with the key code in wParam;
            // PreProcessControlMessage hands it to the browser as a real key press would.
            var Message = System.Windows.Forms.Message.Create(Browser.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            Browser.PreProcessControlMessage(ref Message);
        }

        private void AssertLeft(string VideoId, string Style)
        {
            GeckoHtmlElement Video = Element(VideoId);
            Assert.Equal(Style, Video.GetAttribute("style") ?? "");
            Assert.Null(Video.GetAttribute("onmousemove"));
            Assert.Null(Element("fs_ph"));
            Assert.Contains("display:none", Frame.GetAttribute("style"));
            Assert.Equal("", Browser.Document.Body.GetAttribute("style"));
            Assert.Same(MainForm, Browser.Parent);
            Assert.Equal(1, MainForm.Controls.IndexOf(Browser));
        }

        [Fact]
        public void Job1_EveryPageGetsFrameAndButtonsOnce()
        {
            // Round 0 checks the first load and then calls Init again on the same page, and round
            // 1 checks that second Init and then calls Init and reloads the page, which round 2
            // checks; every check expects exactly one frame and two buttons.
            for (int Round = 0; Round < 3; Round++)
            {
                Assert.Equal(1, Count("//div[@id='fs_fr']"));
                Assert.Equal(1, Count("//body/following-sibling::div[@id='fs_fr']"));
                Assert.Equal(2, Count("//span[@name='fs_wr']"));
                Assert.Equal(1, Count("//span[@name='fs_wr']/video[@id='first']/following-sibling::span[@class='fs_sp fs_bt']"));
                Assert.Equal(1, Count("//span[@name='fs_wr']/video[@id='second']/following-sibling::span[@class='fs_sp fs_bt']"));
                // The third video, inside the player div, gets no wrapper span and no button; this
                // count shows it stays a direct child of the div.
                Assert.Equal(1, Count("//div[@id='player']/video[@id='third']"));
                Assert.Equal(2, Count("//span[contains(@class,'fs_bt')]"));
                Api.Init(Browser);
                if (Round == 1)
                {
                    Browser.Navigate("page.html");
                }
            }
        }

        [Fact]
        public void Job2_ButtonEntersFullScreen()
        {
            Click("//video[@id='first']/following-sibling::span");
            // The width keeps the video's 640 by 360 ratio at full screen height, so a
            // 1080-pixel-high screen gives 1080 × 640 / 360 = 1920.
            double Width = ScreenHeight * (640 / (double)360);
            Assert.Same(Element("first"), Frame.FirstChild);
            Assert.Equal($"height:{ScreenHeight}px;min-height:{ScreenHeight}px;width:{Width}px;min-width:{Width}px", Element("first").GetAttribute("style"));
            Assert.Equal("fs_wr", Element("fs_ph").Parent.GetAttribute("name"));
            Assert.Equal("overflow:hidden", Browser.Document.Body.GetAttribute("style"));
            Assert.Equal("overflow:hidden", ((GeckoHtmlElement)Browser.Document.DocumentElement).GetAttribute("style"));
            Assert.DoesNotContain("display", Frame.GetAttribute("style"));
            var FullForm = (Form)Browser.Parent;
            Assert.True(FullForm.Visible && FullForm.TopMost);
            Assert.Equal(FormBorderStyle.None, FullForm.FormBorderStyle);
        }

        [Fact]
        public void Job3_EscLeavesFullScreen()
        {
            Click("//video[@id='first']/following-sibling::span");
            var FullForm = (Form)Browser.Parent;
            PressEsc();
            // The first video is expected to keep its border after leaving, while the second and
            // third are expected to have no style attribute at all.
            AssertLeft("first", "border:1px solid gray");
            Assert.Equal("fs_wr", Element("first").Parent.GetAttribute("name"));
            // The first video keeps an empty controls attribute after leaving, whereas the third
            // loses the one set on it before leaving.
            Assert.Equal("", Element("first").GetAttribute("controls"));
            Assert.False(FullForm.Visible);
        }

        [Fact]
        public void Leaving_ByEscSpanOrClosingTheForm_AlsoForTheSecondVideo()
        {
            Click("//video[@id='first']/following-sibling::span");
            // The fs_es span is a second way out besides Esc, and closing the full-screen form is
            // a third.
            Click("//span[@class='fs_sp fs_es']");
            AssertLeft("first", "border:1px solid gray");
            Click("//video[@id='second']/following-sibling::span");
            Assert.Same(Element("second"), Frame.FirstChild);
            ((Form)Browser.Parent).Close();
            AssertLeft("second", "");
        }

        [Fact]
        public void PlayerRequestFullscreen_TakesItsVideo_WhichLosesControlsOnLeaving()
        {
            // Esc before anything is full screen must leave the browser in the main form.
            PressEsc();
            Assert.Same(MainForm, Browser.Parent);
            Click("//div[@id='player']");
            Assert.Same(Element("third"), Frame.FirstChild);
            Element("third").SetAttribute("controls", "");
            PressEsc();
            AssertLeft("third", "");
            Assert.Null(Element("third").GetAttribute("controls"));
        }
    }
}
