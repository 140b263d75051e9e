using mshtml;

namespace Application_Network_WebCamHelp
{
    /// <summary>
    /// What an HTMLEventHandler calls with the page's event object when its element is clicked.
    /// </summary>
    public delegate void HTMLEvent(IHTMLEventObj e);
}
