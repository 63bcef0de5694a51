/*
 * An ordered list of child parts together with the preamble text of a multipart body. It supports
 * a deep clone and a type search across nested multiparts and attached messages. It also produces
 * a readable dump that labels each part with its number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

namespace Briderix.Mail
{
    public class MultipartContent : List<Part>, ICloneable
    {
        public MultipartContent()
        {
            this.Text = string.Empty;
        }

        public object Clone()
        {
            MultipartContent newMultipart = new MultipartContent();
            newMultipart.Text = this.Text;
            foreach (Part part in this)
                newMultipart.Add(part.Clone() as Part);
            return newMultipart;
        }

        /// <summary>
        /// Searches depth-first and in order, listing a part before the parts inside it. Matching
        /// is by exact type, or by subclass as well when includeSubClasses is set. With recurse
        /// false, only this level is searched.
        /// </summary>
        public ReadOnlyCollection<Part>Filter(Type type, bool recurse, bool includeSubClasses)
        {
            List<Part> list = new List<Part>();
            foreach (Part part in this)
            {
                if (part.GetType() == type || (includeSubClasses && part.GetType().IsSubclassOf(type)))
                    list.Add(part);
                if (part is Multipart && recurse != false)
                    list.AddRange((part as Multipart).Parts.Filter(type, recurse, includeSubClasses));
                else if (part is Messagepart)
                {
                    if (recurse)
                        list.AddRange((part as Messagepart).Content.Parts.Filter(type, recurse, includeSubClasses));
                }
            }

            return list.AsReadOnly();
        }

        public string Text { get; set; }

        /// <summary>
        /// Each part is preceded by a line padded with dashes to 76 characters, for example "--
        /// Part 2 " followed by 66 dashes.
        /// </summary>
        public string ToString(bool includeHeaders, MailMessage baseMessage)
        {
            StringBuilder msg = new StringBuilder();
            if (!string.IsNullOrEmpty(this.Text))
                msg.Append(this.Text);
            for (int i = 0; i < this.Count; i++)
            {
                string partNumber;
                // Without a base message, numbers count this level from 1. With one, they are
                // dotted paths from the message root.
                if (baseMessage == null)
                    partNumber = (i + 1).ToString();
                else
                    partNumber = GetPartNumber(baseMessage, this[i]);                
                string partLine = "-- Part " + partNumber + " ";                
                partLine = partLine + new string('-', 76 - partLine.Length);
                msg.AppendLine(partLine);
                msg.AppendLine(this[i].ToString(false, includeHeaders, baseMessage));
            }
                       
            return msg.ToString();
        }

        /// <summary>
        /// Returns the dotted path of part below multipart, matching by reference. For example, the
        /// second child of the first part gives "1.2". Returns null when the part isn't found.
        /// </summary>
        private string GetPartNumber(Multipart multipart, Part part)
        {
            for (int i = 0; i < multipart.Parts.Count; i++)
            {
                string partID;
                if (multipart.Parts[i] == part)
                    return (i + 1).ToString();
                else if (multipart.Parts[i] is Multipart)
                {
                    partID = GetPartNumber(multipart.Parts[i] as Multipart, part);
                    if (!string.IsNullOrEmpty(partID))
                        return (i + 1).ToString() + "." + partID;
                }
                else if (multipart.Parts[i] is Messagepart)
                {
                    partID = GetPartNumber((multipart.Parts[i] as Messagepart).Content, part);
                    if (!string.IsNullOrEmpty(partID))
                        return (i + 1).ToString() + "." + partID;
                }
            }
            return null;
        }
    }
}
