// Compile stand-in for the MSHTML COM type library (Microsoft HTML Object Library), used where
// that library cannot be imported, as in a build with the .NET SDK's MSBuild. It declares only the
// interfaces, events and delegates that the launcher's code uses; as with embedded interop types,
// getAttribute gives dynamic. These are plain interfaces, not COM ones: a program built with them
// compiles but cannot talk to the browser. A Windows build with the full MSBuild imports the real
// type library instead (see the launcher's project file).
using System.Collections;

namespace mshtml
{
    public interface IHTMLStyle
    {
        string overflow { get; set; }
    }

    public interface IHTMLElement
    {
        object onclick { get; set; }
        IHTMLElement parentElement { get; }
        IHTMLStyle style { get; }
        dynamic getAttribute(string strAttributeName, int lFlags = 0);
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    public interface IHTMLEventObj
    {
        IHTMLElement srcElement { get; }
    }

    public interface IHTMLWindow2
    {
        IHTMLEventObj @event { get; }
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
        IHTMLWindow2 parentWindow { get; }
    }

    public delegate void HTMLDocumentEvents2_onmousedownEventHandler(IHTMLEventObj pEvtObj);
    public delegate void HTMLDocumentEvents2_onmousemoveEventHandler(IHTMLEventObj pEvtObj);
    public delegate void HTMLDocumentEvents2_onmouseupEventHandler(IHTMLEventObj pEvtObj);

    public interface HTMLDocumentEvents2_Event
    {
        event HTMLDocumentEvents2_onmousedownEventHandler onmousedown;
        event HTMLDocumentEvents2_onmousemoveEventHandler onmousemove;
        event HTMLDocumentEvents2_onmouseupEventHandler onmouseup;
    }

    public interface HTMLDocument : IHTMLDocument2, HTMLDocumentEvents2_Event
    {
        IHTMLElement getElementById(string v);
        IHTMLElementCollection getElementsByTagName(string v);
    }
}
