using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Quaravel.Utilities
{
    /// <summary>
    /// A mailto link taken apart (recipients, and fields such as subject and body) and written
    /// again with its field names and values escaped.
    /// </summary>
    internal class MailTo
    {
        private string _recipients;
        private List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public MailTo(string pMailToLink)
        {
            string link = pMailToLink.Substring(pMailToLink.IndexOf(':') + 1);
            int query = link.IndexOf('?');
            _recipients = query < 0 ? link : link.Substring(0, query);
            if (query < 0)
                return;

            foreach (string field in link.Substring(query + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = field.IndexOf('=');
                string name = equals < 0 ? field : field.Substring(0, equals);
                string value = equals < 0 ? string.Empty : field.Substring(equals + 1);
                _fields.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(name), Uri.UnescapeDataString(value.Replace('+', ' '))));
            }
        }

        public override string ToString()
        {
            var link = new StringBuilder("mailto:").Append(_recipients);
            for (int i = 0; i < _fields.Count; i++)
                link.Append(i == 0 ? '?' : '&').Append(Uri.EscapeDataString(_fields[i].Key)).Append('=').Append(Uri.EscapeDataString(_fields[i].Value));
            return link.ToString();
        }
    }

    internal static class MailUtility
    {
        /// <summary>
        /// The system opens mailto links in the mail client.
        /// </summary>
        public static void OpenMailClientWithMailToLink(string pMailToLink)
        {
            Application.OpenURL(pMailToLink);
        }
    }
}
