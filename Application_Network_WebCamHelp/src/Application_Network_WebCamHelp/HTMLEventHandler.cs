/*
 * Turns a managed callback into an MSHTML event handler: the page calls this COM object's default
 * member (DispId 0), which passes the document window's current event object to Handler.
 */
using System.Runtime.InteropServices;
using mshtml;

namespace Application_Network_WebCamHelp
{
    [ComVisible(true)]
    public class HTMLEventHandler
    {
        public HTMLEvent Handler;

        readonly HTMLDocument document;

        public HTMLEventHandler(HTMLDocument doc)
        {
            document = doc;
        }

        [DispId(0)]
        public void Call()
        {
            Handler(document.parentWindow.@event);
        }
    }
}
