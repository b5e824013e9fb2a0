// Stand-in for the host's message store (CALBEREL.Atlas.MessageStore): mail items, a mail sender
// that puts each mail into an outbox, and mail templates read from the template folder a module
// ships in the program's folder (one "<language>.txt" per language: a "Subject:" line, a blank
// line, then the body) and filled by replacing placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.MessageStore
{
    public class MailItem
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();

        public void AddHeader(string a_name, string a_value) => Headers.Add(new KeyValuePair<string, string>(a_name, a_value));
    }

    public interface IMessageStoreMailSender
    {
        Task SendEmailAsync(MailItem a_mail);
    }

    public class MessageStoreMailSender : IMessageStoreMailSender
    {
        readonly List<MailItem> m_outbox = new List<MailItem>();

        public IReadOnlyList<MailItem> Outbox
        {
            get
            {
                lock (m_outbox)
                    return m_outbox.ToList();
            }
        }

        public Task SendEmailAsync(MailItem a_mail)
        {
            if (string.IsNullOrEmpty(a_mail.To))
                throw new ArgumentException("mail without recipient");
            lock (m_outbox)
                m_outbox.Add(a_mail);
            return Task.FromResult(0);
        }
    }
}

namespace CALBEREL.Atlas.MessageStore.MailTemplates
{
    public class MailTemplate
    {
        public MailTemplate(string a_subject, string a_body)
        {
            Subject = a_subject;
            Body = a_body;
        }

        public string Subject { get; }
        public string Body { get; }

        static string Fill(string a_text, Dictionary<string, string> a_placeholders) => a_placeholders.Aggregate(a_text, (text, x) => text.Replace(x.Key, x.Value ?? ""));

        public MailItem CreateMailItem(Dictionary<string, string> a_placeholders) => new MailItem { Subject = Fill(Subject, a_placeholders), Body = Fill(Body, a_placeholders) };
    }

    public class MailTemplateLoader
    {
        readonly string m_name;
        Dictionary<string, MailTemplate> m_templates = new Dictionary<string, MailTemplate>();

        public MailTemplateLoader(string a_name) { m_name = a_name; }

        /// <summary>The set's folder: MailTemplates/&lt;name&gt; in the program's folder, where modules ship them.</summary>
        public string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailTemplates", m_name);

        public void Reload()
        {
            var templates = new Dictionary<string, MailTemplate>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(Folder))
            {
                foreach (var file in Directory.GetFiles(Folder, "*.txt"))
                {
                    var lines = File.ReadAllLines(file);
                    if (lines.Length == 0 || !lines[0].StartsWith("Subject:"))
                        continue;
                    templates[Path.GetFileNameWithoutExtension(file)] = new MailTemplate(lines[0].Substring("Subject:".Length).Trim(), string.Join(Environment.NewLine, lines.Skip(2)));
                }
            }
            m_templates = templates;
        }

        /// <summary>The template of the language (or of its neutral language), else null.</summary>
        public MailTemplate GetTemplate(string a_language)
        {
            var language = a_language ?? "";
            if (m_templates.TryGetValue(language, out var template))
                return template;
            var neutral = language.Split('-')[0];
            return m_templates.TryGetValue(neutral, out template) ? template : null;
        }
    }
}
