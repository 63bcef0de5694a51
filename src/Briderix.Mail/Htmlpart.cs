namespace Briderix.Mail
{
    /// <summary>
    /// Class for HTML formatted message parts, usually the message body contents.
    /// </summary>
    public class Htmlpart : Textpart
    {
        internal Htmlpart()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Htmlpart"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public Htmlpart(string content)
        {
            // A public constructor always yields text/html, unlike the header-based constructor,
            // which keeps whatever type the parsed headers carry.
            this.ContentType = new ContentType("text/html");
            this.Content = content;
        }

        internal Htmlpart(HeaderDictionary header) : base(header) { }

        /// <summary>
        /// Returns a copy of the current <see cref="Htmlpart"/> instance.
        /// </summary>
        /// <returns>
        /// A new <see cref="Htmlpart"/> instance containing a copy of all the properties of the current <see cref="Htmlpart"/> instance.
        /// </returns>
        public override object Clone()
        {
            // Headers are copied into the new instance first, and CopyTextpartFrom then carries
            // over the text part state on top of them.
            Htmlpart hp = new Htmlpart(this.Headers.Copy());
            hp.CopyTextpartFrom(this);
            return hp;
        }
    }

}
