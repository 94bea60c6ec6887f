using System;
using System.Collections.Generic;
using System.Drawing;

namespace MelmeRen
{
    /// <summary>
    /// One webscreen of a web task: its page, stickers and help values. Only the active entry
    /// holds a browser; the entries read from the task script are data only (url null).
    /// </summary>
    public class PtWebBrowser
    {
        public UniversalBrowser browser;
        public Uri url;

        // Fields, because the dialog fills them as out arguments
        public string stimuli_output;
        public int stimuli_id;
        public int timeout;
        public bool finalTarget;
        public List<WebTaskSticker> webTaskStickers;
        public int helpMarkPositionX;
        public int helpMarkPositionY;
        public int helpTimeout;
        public string helpMessage;
        public int helpWidth;
        public int helpHeight;
        public int helpStartPositionX;
        public int helpStartPositionY;
        public Point helpMarkScrollPosition;

        public PtWebBrowser(string url, bool useChromium)
        {
            if (url != null)
            {
                browser = new UniversalBrowser(url, useChromium);
            }
        }

        /// <summary>
        /// Takes over every value of source except the browser, which stays this entry's own.
        /// </summary>
        public void setAllButBrowser(PtWebBrowser source)
        {
            url = source.url;
            stimuli_output = source.stimuli_output;
            stimuli_id = source.stimuli_id;
            timeout = source.timeout;
            finalTarget = source.finalTarget;
            webTaskStickers = source.webTaskStickers;
            helpMarkPositionX = source.helpMarkPositionX;
            helpMarkPositionY = source.helpMarkPositionY;
            helpTimeout = source.helpTimeout;
            helpMessage = source.helpMessage;
            helpWidth = source.helpWidth;
            helpHeight = source.helpHeight;
            helpStartPositionX = source.helpStartPositionX;
            helpStartPositionY = source.helpStartPositionY;
            helpMarkScrollPosition = source.helpMarkScrollPosition;
        }
    }
}
