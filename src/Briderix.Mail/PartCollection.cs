/*
 * Presents every part of exact type T found in a MultipartContent tree as a flat list, and mirrors
 * edits back into that tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Briderix.Mail
{
    public class PartCollection<T> : List<T> where T : Resource
    {
        internal MultipartContent ParentContent;
        internal PartCollection(MultipartContent multipart)
        {
            this.ParentContent = multipart;
            foreach (Part part in this.ParentContent.Filter(typeof(T), true, false))
                base.Add(part as T);
        }

        /// <summary>
        /// New parts go to the top level of the parent content.
        /// </summary>
        public new void Add(T part)
        {
            this.ParentContent.Add(part);
            base.Add(part);
        }

        public new void AddRange(IEnumerable<T> collection)
        {
            foreach (T part in collection)
                this.ParentContent.Add(part);
            base.AddRange(collection);
        }

        /// <summary>
        /// Inserting at a position is not supported; this always throws.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void Insert(int index, T part)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Removes the part from the parent and from the part list of every nested multipart, then
        /// from this list.
        /// </summary>
        public new bool Remove(T part)
        {
            RemoveFromSuper(part, this.ParentContent);

            return base.Remove(part);
        }

        private void RemoveFromSuper(T part, MultipartContent multipart)
        {
            foreach (Part superPart in multipart)
                if (superPart is Multipart)
                    RemoveFromSuper(part, (superPart as Multipart).Parts);
            multipart.Remove(part);
        }

        /// <summary>
        /// Unlike Remove, this searches only the top-level parent list.
        /// </summary>
        public new void RemoveAt(int index)
        {
            Resource p = (Resource) base[index];
            this.ParentContent.Remove(p);
            base.RemoveAt(index);
        }
    }
}
