/*
 * Holds a dated note with an enabled flag, a tag and a Permission; ToString renders the date, time
 * and note as one line of text.
 */
using System;
using elnoTo.StreamMyiTunes;

namespace elnoTo.Security
{
    class StatusReport
    {
        private System.DateTime created;
        private System.DateTime date;
        private string note;
        private bool enabled;
        private string tag;
        private Permission permission;

        public StatusReport()
        {
            // Date and Created both start at local now and Enabled at false; only Date can change
            // afterwards, because Created has a private setter.
            Date = DateTime.Now;
            Enabled = false;
            Created = DateTime.Now;
        }

        public override string ToString()
        {
            // Joins six pieces in order: a resource prefix, the short date, a resource separator,
            // the short time, another resource string and the note. Tag, Enabled and Permission
            // are left out, and a null Note adds nothing.
            string[] parts = new string[6];

            parts[0] = EmbeddedResourceLoader.GetCachedString(81272);
            parts[1] = Date.ToShortDateString();
            parts[2] = EmbeddedResourceLoader.GetCachedString(39595);
            parts[3] = Date.ToShortTimeString();
            parts[4] = EmbeddedResourceLoader.GetCachedString(81258);
            parts[5] = Note;

            return string.Concat(parts);
        }

        public DateTime Created
        {
            get { return created; }
            private set { created = value; }
        }

        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        public string Note
        {
            get { return note; }
            set { note = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public Permission Permission
        {
            get { return permission; }
            set { permission = value;  }
        }
    }
}
