using System;
using System.Windows;
using System.Web;

namespace PrisaDex.WebRTCShare
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        string m_NDIChannelUrl;
        string m_NDIChannelName;
        /// <summary>
        /// Defaults to the incoming view; only an /outgoing or -outgoing argument switches it off,
        /// and the last of the two flags given wins.
        /// </summary>
        bool m_isIncoming = true;

        protected override void OnStartup(StartupEventArgs e)
        {
            for (var i = 0; i < e.Args.Length; i++)
            {
                var arg = e.Args[i].Trim();
                // Trim removes every leading and trailing quote, not just one pair, so ""x""
                // becomes x.
                if(arg.StartsWith("\"") && arg.EndsWith("\""))
                {
                    // Removes surrounding double quotation marks
                    arg = arg.Trim(new char[] { '\"' });
                }
                if (arg.StartsWith("'") && arg.EndsWith("'"))
                {
                    // Removes surrounding single quotation marks
                    arg = arg.Trim(new char[] { '\'' });
                }

                // URLs are checked before the "=" branch because query strings contain "="; the
                // prefix test is case-sensitive, and a later URL argument replaces an earlier one.
                if (arg.StartsWith("http://") || arg.StartsWith("https://"))
                    m_NDIChannelUrl = arg;
                else if (arg.Contains("="))
                {
                    try
                    {
                        // The limit of two pieces keeps any further "=" in the value, so -name=a=b
                        // gives the name "a=b".
                        var argsegments = arg.Split(new char[] { '=' }, 2);
                        if (argsegments != null && !string.IsNullOrEmpty(argsegments[0]))
                        {
                            if (argsegments.Length > 1 && !string.IsNullOrEmpty(argsegments[1]))
                            {
                                // Only /name and -name are recognised, in any letter case; other
                                // key=value arguments are ignored.
                                if (argsegments[0].ToLower() == "/name" || argsegments[0].ToLower() == "-name")
                                {
                                    m_NDIChannelName = argsegments[1];

                                    if (m_NDIChannelName.StartsWith("\"") && m_NDIChannelName.EndsWith("\""))
                                    {
                                        // Removes surrounding double quotation marks
                                        m_NDIChannelName = m_NDIChannelName.Trim(new char[] { '\"' });
                                    }
                                    if (m_NDIChannelName.StartsWith("'") && m_NDIChannelName.EndsWith("'"))
                                    {
                                        // Removes surrounding single quotation marks
                                        m_NDIChannelName = m_NDIChannelName.Trim(new char[] { '\'' });
                                    }
                                }

                            }
                        }
                    }
                    catch
                    {
                        // do nothing - bug of an invalid argument didn't need to fail
                    }
                }
                else if (arg.ToLower() == "/incoming" || arg.ToLower() == "-incoming")
                    m_isIncoming = true;
                else if (arg.ToLower() == "/outgoing" || arg.ToLower() == "-outgoing")
                    m_isIncoming = false;
            }

            // If no name was provided try retrieving it from the query string
            if (string.IsNullOrEmpty(m_NDIChannelName) && !string.IsNullOrEmpty(m_NDIChannelUrl))
            {
                // new Uri throws on a malformed address; the catch leaves the name unset.
                try
                {
                    
                    Uri url = new Uri(m_NDIChannelUrl);
                    var queryStr = HttpUtility.ParseQueryString(url.Query);
                    var nameQueryParam = queryStr.Get("name");

                    if (!string.IsNullOrEmpty(nameQueryParam))
                    {
                        // ParseQueryString has already decoded the value: %2520 gives %20.
                        m_NDIChannelName = nameQueryParam;
                    }
                }
                catch
                {
                    // do nothing - bug of an invalid argument didn't need to fail
                }
            }


            // Note: This application will only start if the address parameter is defined, and otherwise it will exit.

            // Exit if nothing is provided.
            if (string.IsNullOrEmpty(m_NDIChannelUrl))
            {
                // No window is created; Shutdown ends the process with exit code 0.
                Shutdown();
                return;
            }

            var wnd = new MainWindow(m_NDIChannelUrl, m_NDIChannelName, m_isIncoming);
            wnd.Show();

            base.OnStartup(e);
        }
    }
}
