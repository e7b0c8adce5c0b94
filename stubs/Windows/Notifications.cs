// Stand-in for the Windows Runtime's Windows.UI.Notifications (host stand-in, not the real API): the one-text toast
// template, and a notifier that writes the toast's text to standard output as "[toast] <text>".
using System;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    /// <summary>Only the template the project uses.</summary>
    public enum ToastTemplateType
    {
        ToastText01 = 4
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; private set; }
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier()
        {
        }

        /// <summary>Writes "[toast] " and the toast's text to standard output.</summary>
        public void Show(ToastNotification notification)
        {
            Console.WriteLine("[toast] " + notification.Content.Inner.DocumentElement.InnerText);
        }
    }

    public static class ToastNotificationManager
    {
        /// <summary>A new copy of the template: one empty &lt;text id="1"&gt; to fill.</summary>
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<toast><visual><binding template=\"ToastText01\"><text id=\"1\"></text></binding></visual></toast>");
            return doc;
        }

        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }
}
