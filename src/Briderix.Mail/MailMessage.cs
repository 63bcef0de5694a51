using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using ImapCommands;
using MailAddressCollection = System.Net.Mail.MailAddressCollection;

namespace Briderix.Mail
{
	/// <summary>
	///		Complete e-mail message represented as a message object. All standard headers are parsed and included in the Headers collection,
	///		and the message body is split into its individual parts.
	/// </summary>
	[Serializable, LicenseProvider(typeof(LicenseProvider))]
	public class MailMessage : Multipart, ISerializable
	{
		/// <summary>
		///		Default constructor.
		/// </summary>
		public MailMessage()
		{
			// Only new messages get a Date and a MIME-Version header. The parsing constructors
			// take both from the input instead.
			Headers.Date = DateTime.Now;
			Headers.Add("MIME-Version: 1.0");
			Common.LicenseManager.CheckLicense(typeof(MailMessage));
		}

		/// <summary>
		///		[INTERNAL USE ONLY] Serialization constructor.
		///	</summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		protected MailMessage(SerializationInfo info, StreamingContext context)
		{
			// The whole message travels as its encoded bytes under a single key and is rebuilt by
			// parsing. The key must match the one GetObjectData writes.
			Byte[] encodedBytes = info.GetValue(EncodedBytesKey, typeof(Byte[])) as Byte[];
			using (MemoryStream encodedStream = new MemoryStream(encodedBytes))
				this.Open(encodedStream);
		}

		/// <summary>
		/// Serialization stores only the encoded form. See the constructor above.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(EncodedBytesKey, this.ToArray(true));
		}

		private const string EncodedBytesKey = "EncodedBytes";

		/// <summary>
		/// Values with no counterpart here, such as EightBit, map to None.
		/// </summary>
		private TransferEncoding ConvertTransferEncoding(System.Net.Mime.TransferEncoding transferEncoding)
		{
			switch (transferEncoding)
			{
				case System.Net.Mime.TransferEncoding.Base64:
					return TransferEncoding.Base64;
				case System.Net.Mime.TransferEncoding.QuotedPrintable:
					return TransferEncoding.QuotedPrintable;
				case System.Net.Mime.TransferEncoding.SevenBit:
					return TransferEncoding.SevenBit;
				default:
					return TransferEncoding.None;
			}
		}

		internal MailMessage(string encodedMessage, bool uidCapable)
		{
			// Parse failures are collected in DecodeErrors instead of thrown, so a malformed
			// structure leaves a partial message behind.
			try
			{
				StringCollection parameters = this.ParseList(encodedMessage);
				// A top-level list that opens with another list is a multipart, since IMAP lists
				// the child bodies before the subtype.
				if (parameters[0].StartsWith("("))
					ParseMultipartStructure(parameters, this);
				else
					ParseBodyPart(parameters, this);
			}
			catch (Exception ex)
			{
				DecodeErrors.Add(ex);
			}
		}

		private void ParseMultipartStructure(StringCollection parameters, Multipart parent)
		{
			// Child parts are the leading parenthesised entries. The first entry that is not a
			// list is the multipart subtype.
			Int32 partCount = 0;
			for (Int32 i = 0; i < parameters.Count; i++)
			{
				if (!parameters[i].StartsWith("("))
					break;
				partCount++;
			}

			for (Int32 i = 0; i < partCount; i++)
			{
				StringCollection partParameters = this.ParseList(parameters[i]);
				// A child whose first entry is itself a list is a nested multipart. It is added to
				// the parent before recursing so the part order matches the structure.
				if (partParameters[0].StartsWith("("))
				{
					Multipart childPart = new Multipart();
					parent.Parts.Add(childPart);
					ParseMultipartStructure(partParameters, childPart);
				}
				else
					ParseBodyPart(partParameters, parent);
			}

			// For example, two child lists followed by MIXED give "multipart/mixed".
			if (partCount < parameters.Count && !String.IsNullOrEmpty(parameters[partCount]))
				parent.ContentType.MediaType = "multipart/" + parameters[partCount].ToLowerInvariant();
			if (partCount + 1 < parameters.Count && !String.IsNullOrEmpty(parameters[partCount + 1]))
			{
				StringCollection contentParameters = this.ParseList(parameters[partCount + 1]);
				for (Int32 i = 0; i < contentParameters.Count; i += 2)
				{
				}
			}
			if (partCount + 2 < parameters.Count && !String.IsNullOrEmpty(parameters[partCount + 2]) && parameters[partCount + 2][0] == '(')
			{
				StringCollection languageParameters = this.ParseList(parameters[partCount + 2]);
			}
		}

		private void ParseBodyPart(StringCollection parameters, Multipart parent)
		{
			ContentType contentType = null;
			String contentId = null;
			String contentDescription = null;
			String contentTransferEncoding = null;
			ContentDisposition contentDisposition = null;

			// A four-entry list whose first entry is a multipart subtype is missing its
			// "multipart" type. Inserting it shifts the entries so the indexes below line up.
			if (parameters.Count == 4)
			{
				if (parameters[0].Equals("mixed", StringComparison.OrdinalIgnoreCase) || 
					parameters[0].Equals("alternative", StringComparison.OrdinalIgnoreCase) || 
					parameters[0].Equals("related", StringComparison.OrdinalIgnoreCase))
					parameters.Insert(0, "multipart");
			}

			if (parameters.Count > 1)
				contentType = new ContentType(parameters[0].ToLowerInvariant() + "/" + parameters[1].ToLowerInvariant());
			if (parameters.Count > 2 && !String.IsNullOrEmpty(parameters[2]))
			{
				StringCollection contentTypeParameters = this.ParseList(parameters[2]);
				for (Int32 i = 0; i < contentTypeParameters.Count; i += 2)
				{
					switch (contentTypeParameters[i].ToLowerInvariant())
					{
						case "charset":
						{
							contentType.CharSet = contentTypeParameters[i + 1];
							break;
						}
						case "name":
						{
							contentType.Name = contentTypeParameters[i + 1];
							break;
						}
						default:
							break;
					}
				}
			}
			if (parameters.Count > 3 && !String.IsNullOrEmpty(parameters[3]))
				contentId = parameters[3];
			if (parameters.Count > 4 && !String.IsNullOrEmpty(parameters[4]))
				contentDescription = parameters[4];
			if (parameters.Count > 5 && !String.IsNullOrEmpty(parameters[5]))
				contentTransferEncoding = parameters[5].ToLowerInvariant();

			// IMAP BODYSTRUCTURE has seven basic fields (indexes 0 to 6). TEXT adds a line count
			// and MESSAGE/RFC822 adds envelope, body and line count, so the extension data starts
			// at 7, 8 or 10.
			Int32 optionalPart = 7;
			if (parameters[0].Equals("MESSAGE", StringComparison.OrdinalIgnoreCase) && parameters[1].Equals("RFC822", StringComparison.OrdinalIgnoreCase))
				optionalPart += 3;
			else if (parameters[0].Equals("TEXT", StringComparison.OrdinalIgnoreCase))
				optionalPart++;

			// Skips the MD5 extension field so optionalPart indexes the disposition. For a TEXT
			// part that gives 7 + 1 + 1 = 9.
			optionalPart++;
			if (parameters.Count > optionalPart && !String.IsNullOrEmpty(parameters[optionalPart]))
			{
				StringCollection contentDispositionParameters = this.ParseList(parameters[optionalPart]);
				if (contentDispositionParameters.Count > 0)
					contentDisposition = new ContentDisposition(contentDispositionParameters[0].ToLowerInvariant());
				if (contentDispositionParameters.Count > 1 && !String.IsNullOrEmpty(contentDispositionParameters[1]))
				{
					StringCollection parameterValues = this.ParseList(contentDispositionParameters[1]);
					for (Int32 i = 0; i < parameterValues.Count; i += 2)
					{
						switch (parameterValues[i].ToLowerInvariant())
						{
							case "filename":
								contentDisposition.FileName = parameterValues[i + 1];
								break;
							default:
								break;
						}
					}
				}
			}

			optionalPart++;
			optionalPart++;

			Resource part = null;
			if (contentDisposition != null && contentDisposition.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase))
			{
				part = new Attachment();
				(part as Attachment).ContentDisposition = contentDisposition;
			}
			else if (contentType.MediaType.StartsWith("application"))
			{
				part = new Attachment();
				(part as Attachment).ContentDisposition = contentDisposition;
			}
			else if (contentType.MediaType.StartsWith("text/plain"))
				part = new Textpart((String)null);
			else if (contentType.MediaType.StartsWith("text/html"))
				part = new Htmlpart((String)null);
			else if (contentType.MediaType.StartsWith("message/rfc822"))
			{
				MailMessage child = new MailMessage();
				part = new Messagepart();
				(part as Messagepart).Content = child;
				// In a MESSAGE/RFC822 structure, index 7 is the envelope and index 8 is the nested
				// body structure. That nested structure is parsed into the child message the same
				// way the top level is.
				StringCollection envelopeParameters = this.ParseList(parameters[8]);
				if (envelopeParameters[0].StartsWith("("))
					ParseMultipartStructure(envelopeParameters, child);
				else
					ParseBodyPart(envelopeParameters, child);
			}
			else
			{
				part = new Resource();
				part.ContentId = contentId;
			}

			if (contentType != null)
				part.ContentType = contentType;
			if (contentDescription != null)
				part.Headers.SetValue("Content-Description", contentDescription);
			if (contentTransferEncoding != null)
				part.Headers.SetValue("Content-Transfer-Encoding", contentTransferEncoding);
			parent.Parts.Add(part);
		}

		private StringCollection ParseList(string text)
		{
			StringCollection parameters = new StringCollection();
			string work = text.Trim();
			// Every list must be wrapped in parentheses, or a FormatException is thrown. Callers
			// rely on this to reject atoms passed as lists.
			if (!work.StartsWith("(") || !work.EndsWith(")"))
				throw new FormatException();

			work = work.Substring(1, work.Length - 2).Trim();
			while (work.Length > 0)
			{
				switch (work[0])
				{
					case '"':
					{	// process quoted string
						int close = work.IndexOf('"', 1);
						if (close == -1)
							throw new FormatException();
						parameters.Add(work.Substring(1, close - 1));
						if (work.Length > (close + 1))
							work = work.Substring(close + 1).Trim();
						else
							work = String.Empty;
						break;
					}
					// The nested list is stored with its parentheses, so it can be handed back to
					// ParseList later.
					case '(':
					{
						// process nested list - skip to matching paren, ignoring parens inside quotes
						int depth = 1;
						int pos = 1;
						// Parentheses inside quoted strings do not change the depth.
						bool quote = false;
						while (depth > 0)
						{
							if (quote)
							{
								if (work[pos] == '"')
									quote = false;
							}
							else
							{
								if (work[pos] == '"')
									quote = true;
								else if (work[pos] == '(')
									depth++;
								else if (work[pos] == ')')
									depth--;
							}
							pos++;
						}
						parameters.Add(work.Substring(0, pos));
						if (work.Length > (pos + 1))
							work = work.Substring(pos).Trim();
						else
							work = String.Empty;
						break;
					}
					// An entry starting with N is taken as NIL. It is stored as an empty string,
					// which callers skip with IsNullOrEmpty, and four characters ("NIL ") are
					// dropped.
					case 'N':
						{
							parameters.Add(String.Empty);
							if (work.Length > 3)
								work = work.Substring(4).Trim();
							else
								work = String.Empty;
							break;
						}
					default:
					{	// process atom
						// An atom runs up to the next space, or to the end of the list when no
						// space follows.
						int nextLimit = work.IndexOf(" ");

						if (nextLimit == -1)
						{
							parameters.Add(work);
							work = String.Empty;
						}
						else
						{
							parameters.Add(work.Substring(0, nextLimit));
							work = work.Substring(nextLimit).Trim();
						}
						break;
					}
				}
			}
			return parameters;
		}

		/// <summary>
		///		Constructor that creates a new message from an <see cref="System.Net.Mail.MailMessage" /> object.
		/// </summary>
		public MailMessage(System.Net.Mail.MailMessage message)
		{
			Textpart body;
			if (message.IsBodyHtml)
				body = new Htmlpart(message.Body);
			else
				body = new Textpart(message.Body);
			body.Encoding = message.BodyEncoding;

			// In multipart/alternative the last part is the preferred one, so Body is added after
			// the alternate views.
			if (message.AlternateViews.Count > 0)
			{
				Multipart alternative = new Multipart(Multipart.Alternative);
				Parts.Add(alternative);
				foreach (AlternateView view in message.AlternateViews)
				{
					if (view.LinkedResources.Count > 0)
					{
						Multipart related = new Multipart(Multipart.Related);
						alternative.Parts.Add(related);
						related.Parts.Add(this.CreateViewPart(view));
						foreach (LinkedResource lr in view.LinkedResources)
						{
							MemoryStream ms = new MemoryStream();
							CopyTo(lr.ContentStream, ms);
							Resource r = new Resource(ms.ToArray());
							// Content-ID values are written in angle brackets, while
							// LinkedResource.ContentId holds the bare id.
							r.ContentId = "<" + lr.ContentId + ">";
							r.ContentType = new ContentType(lr.ContentType.ToString());
							r.TransferEncoding = ConvertTransferEncoding(lr.TransferEncoding);
							related.Parts.Add(r);
						}
					}
					else
						alternative.Parts.Add(this.CreateViewPart(view));
				}
				alternative.Parts.Add(body);
			}
			else
				Parts.Add(body);

			foreach (System.Net.Mail.Attachment file in message.Attachments)
			{
				using (MemoryStream content = new MemoryStream())
				{
					CopyTo(file.ContentStream, content);
					// Rewinds the source stream so the System.Net.Mail message can still be read
					// or sent afterwards.
					file.ContentStream.Position = 0;
					Attachment attachment = new Attachment(content.ToArray(), file.Name);
					attachment.TransferEncoding = ConvertTransferEncoding(file.TransferEncoding);
					Attachments.Add(attachment);
				}
			}

			// An empty address collection yields an empty string, which the Bcc setter accepts.
			Bcc = message.Bcc.ToString();
			Cc = message.CC.ToString();
			if (message.From != null)
				From = message.From.ToString();
			foreach (String name in message.Headers.Keys)
				Headers.Add(name + ": " + message.Headers[name]);

			switch (message.Priority)
			{
				case MailPriority.High:
					Priority = Priority.High;
					break;
				case MailPriority.Low:
					Priority = Priority.Low;
					break;
				case MailPriority.Normal:
					Priority = Priority.Normal;
					break;
			}
			if (message.ReplyTo != null)
				ReplyTo = message.ReplyTo.ToString();
			if (message.Sender != null)
				Sender = message.Sender.ToString();
			Subject = message.Subject;
			if (message.SubjectEncoding != null)
				Headers.Encoding = message.SubjectEncoding;
			To = message.To.ToString();
		}

		private Resource CreateViewPart(AlternateView view)
		{
			MemoryStream data = new MemoryStream();
			CopyTo(view.ContentStream, data);
			Resource part;
			// Content without a charset parameter is decoded as ASCII. An unknown charset name
			// makes GetEncoding throw.
			System.Text.Encoding encoding = System.Text.Encoding.ASCII;
			if (!String.IsNullOrEmpty(view.ContentType.CharSet))
				encoding = System.Text.Encoding.GetEncoding(view.ContentType.CharSet);

			if (view.ContentType.MediaType == "text/html")
				part = new Htmlpart(encoding.GetString(data.ToArray()));
			else if (view.ContentType.MediaType.StartsWith("text"))
				part = new Textpart(encoding.GetString(data.ToArray()));
			else
				part = new Resource(data.ToArray());

			part.ContentType = new ContentType(view.ContentType.ToString());
			part.TransferEncoding = ConvertTransferEncoding(view.TransferEncoding);

			return part;
		}

		/// <summary>
		///		Constructor that creates a new message from text, HTML and HTML resources.
		///	</summary>
		/// <param name="text">
		///		Plain-text content of the message.
		///	</param>
		/// <param name="html">
		///		HTML content of the message (or null if none).
		///	</param>
		/// <param name="htmlResources">
		///		File resources located on the file system that are referenced in the HTML by a cid URI.
		///	</param>
		public MailMessage(string text, string html, FileInfo[] htmlResources) : base(text, html, htmlResources)
		{
		}

		/// <summary>
		///		Overloaded <see cref="String" /> constructor.
		///	</summary>
		/// <param name="encodedMessage">
		///		A complete e-mail message, with headers and content.
		///	</param>
		public MailMessage(string encodedMessage)
		{
			// Encoding.ASCII turns every non-ASCII character into '?', so the string must already
			// be in its encoded 7-bit form.
			byte[] encodedBytes = Encoding.ASCII.GetBytes(encodedMessage);
			using (MemoryStream encodedStream = new MemoryStream(encodedBytes))
				this.Open(encodedStream);
		}

		/// <summary>
		///		Overloaded <see cref="Stream" /> constructor.
		///	</summary>
		/// <param name="encodedMessage">
		///		A complete e-mail message, with headers and content.
		///	</param>
		public MailMessage(Stream encodedMessage)
		{
			Open(encodedMessage);
		}

		internal MailMessage(HeaderDictionary headers) : base(headers)
		{
		}

		// load and part the message contents
		/// <summary>
		///		Opens an encoded message Stream.
		///	</summary>
		/// <param name="encodedStream">
		///		Text stream containing the encoded, complete e-mail message.
		///	</param>
		public void Open(Stream encodedStream)
		{
			// Only the internal stream is disposed. The caller keeps ownership of encodedStream.
			using (Stream entityBody = this.GetEncodingStream())
				Part.CopyTo(encodedStream, entityBody);
		}

		/// <summary>
		///		Opens an encoded message file.
		///	</summary>
		/// <param name="filePath">
		///		Encoded message file path.
		///	</param>
		public void Open(string filePath)
		{
			using (FileStream input = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				this.Open(input);
		}

		/// <summary>
		///		Saves the message to a <see cref="Stream" />.
		///	</summary>
		/// <param name="encodedStream">
		///		Receives the message.
		///	</param>
		public void Save(Stream encodedStream)
		{
			using (Stream entityBody = this.GetEncodingStream())
				CopyTo(entityBody, encodedStream);
		}

		/// <summary>
		///		Saves the message to a file.
		///	</summary>
		/// <param name="filePath">
		///		File path.
		///	</param>
		public void Save(string filePath)
		{
			// FileMode.Create overwrites an existing file.
			using (FileStream output = new FileStream(filePath, FileMode.Create))
				Save(output);
		}

#region S/MIME

		/// <summary>
		///		Indicates if the message body is a signed and/or encrypted.
		///	</summary>
		public bool IsSecure
		{
			get { return this.SecureEncoding != SecureEncoding.None; }
		}

		/// <summary>
		///		Returns how the message body is signed and/or encrypted.
		///	</summary>
		public SecureEncoding SecureEncoding
		{
			get
			{
				if (ContentType != null)
				{
					// multipart/signed is checked first. The opaque forms need exactly one
					// pkcs7-mime part whose content-type parameters include the signed-data or
					// enveloped-data value.
					if (ContentType.MediaType.Equals(MimeConstants.MultipartSignedType, StringComparison.OrdinalIgnoreCase))
						return SecureEncoding.SignedDetached;
					if (Parts.Count == 1 && Parts[0].ContentType != null)
					{
						if (Parts[0].ContentType.MediaType.Equals(MimeConstants.Pkcs7MimeType, StringComparison.OrdinalIgnoreCase) || 
							Parts[0].ContentType.MediaType.Equals(MimeConstants.XPkcs7MimeType, StringComparison.OrdinalIgnoreCase))
						{
							if (Parts[0].ContentType.Parameters.ContainsValue(MimeConstants.SignedDataSmimeType))
								return SecureEncoding.Signed;
							if (Parts[0].ContentType.Parameters.ContainsValue(MimeConstants.EnvelopedDataSmimeType))
								return SecureEncoding.Encrypted;
						}
					}
				}
				return SecureEncoding.None;
			}
		}

		/// <summary>
		///		Checks the signature on a signed message, resulting in removal of the message signature and decryption of 
		///		an encrypted message body.
		///	</summary>
		/// <param name="decryptingCertificates">
		///		Collection of X509 certificates that can be used to decrypt the message. If null, all certificiates in the local My store
		///		will be searched.
		///	</param>
		/// <param name="importSigningCertificate">
		///		True to add the sender's certificate to the local AddressBook store.
		///	</param>
		/// <returns>
		///		Holds information about the sender of the message.null is returned
		///		if the message isn't signed.
		///	</returns>
		/// <exception cref="System.Security.Cryptography.CryptographicException">
		///		if the message uses an unknown encoding not supported by
		///		.NET's <see cref="System.Security.Cryptography.Pkcs.EnvelopedCms" /> class.
		///	</exception>
		public SignerInfoCollection SecureDecode(X509Certificate2Collection decryptingCertificates, bool importSigningCertificate)
		{
			// Stays null if no signed layer is met. When several are met, the signers of the last
			// one processed are returned.
			SignerInfoCollection signer = null;

			// Each pass removes one security layer, so a message that was signed and then
			// encrypted is fully unwrapped. Every branch either replaces ContentType and Parts or
			// throws, which is what ends the loop.
			while (this.IsSecure)
			{
				if (SecureEncoding == SecureEncoding.SignedDetached)
				{
					if (Parts.Count != 2)
						throw new FormatException(LocalizedStrings.LocalizeString("MultipartSignedError"));
					if (Parts[1].ContentType == null || !(Parts[1] is Attachment) || 
						(!Parts[1].ContentType.MediaType.Equals(MimeConstants.Pkcs7SignatureType, StringComparison.OrdinalIgnoreCase) && 
						!Parts[1].ContentType.MediaType.Equals(MimeConstants.XPkcs7SignatureType, StringComparison.OrdinalIgnoreCase)))
						throw new FormatException(LocalizedStrings.LocalizeString("MissingDigitalSignature"));

					// get the digital signature
					byte[] signature = (Parts[1] as Attachment).ContentToArray();

					// get the signed content
					if (Parts[0].RawData == null)
						Parts[0].RawData = new MemoryStream(Parts[0].ToArray(true));
					byte[] signedContent = Parts[0].RawData.ToArray();

					// decode verify
					ContentInfo contentInfo = new ContentInfo(signedContent);
					SignedCms signedCms = new SignedCms(contentInfo, true);
					signedCms.Decode(signature);

					try
					{
						// With false, the signer certificates are validated as well as the
						// signature.
						signedCms.CheckSignature(false);
					}
					catch (Exception ex)
					{
						throw new CryptographicException("Message authentication failed. MailMessage.Parts[0] can be viewed but cannot be validated.", ex);
					}

					signer = signedCms.SignerInfos;
					if (importSigningCertificate)
					{
						X509Store addressBook = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
						// Opened read-write because the signer certificates are added to the
						// current user's AddressBook store.
						addressBook.Open(OpenFlags.ReadWrite);
						foreach (SignerInfo si in signedCms.SignerInfos)
							addressBook.Add(si.Certificate);
						addressBook.Close();
					}

					// eliminate the digital signature from the message, and reconstruct its ContentType
					ContentType = new ContentType(Parts[0].ContentType.ToString());
					Parts.RemoveAt(1);
					// Unwrapping a signed multipart lifts its children up, so the message holds
					// the body parts directly again.
					if (Parts[0] is Multipart)
						Parts = (Parts[0] as Multipart).Parts;
				}
				else
				{
					if (Parts.Count != 1)
						throw new FormatException(LocalizedStrings.LocalizeString("OnePartOnly"));
					if (!(Parts[0] is Attachment))
						throw new FormatException(LocalizedStrings.LocalizeString("NotAttachment"));

					// decode cms/pkcs7 message
					byte[] encodedMessage = (Parts[0] as Attachment).ContentToArray();
					byte[] decryptText = null;
					if (SecureEncoding == SecureEncoding.Signed)
					{
						// decode verify
						SignedCms signedCms = new SignedCms();
						signedCms.Decode(encodedMessage);

						try
						{
							signedCms.CheckSignature(false);
						}
						catch (Exception ex)
						{
							throw new CryptographicException("Message authentication failed.", ex);
						}

						signer = signedCms.SignerInfos;
						decryptText = signedCms.ContentInfo.Content;
					}
					else if (SecureEncoding == SecureEncoding.Encrypted)
					{
						// decode encrypted
						EnvelopedCms envelopedCms = new EnvelopedCms();

						try
						{
							envelopedCms.Decode(encodedMessage);
						}
						catch (Exception ex)
						{
							throw new CryptographicException("Bad format: encrypted (enveloped) payload could not be decoded.", ex);
						}

						try
						{
							if (decryptingCertificates == null)
								envelopedCms.Decrypt();
							else
								envelopedCms.Decrypt(decryptingCertificates);
						}
						catch (Exception ex)
						{
							throw new CryptographicException("Message decryption failed. A certificate for " + Headers.To + " was not found in the 'MY' certificate store.", ex);
						}

						decryptText = envelopedCms.ContentInfo.Content;
					}

					// package as a mail message object
					PartStream partStream = new PartStream(false);
					partStream.Write(decryptText, 0, decryptText.Length);
					partStream.Flush();
					partStream.Close();
					Part decryptedPart = partStream.GetPart();
					ContentType = new ContentType(decryptedPart.ContentType.ToString());

					// The decrypted payload is either a multipart, a whole message/rfc822 (when
					// headers were encrypted, see GetContentInfo) that also replaces this
					// message's headers, or a single part.
					if (decryptedPart is Multipart)
						Parts = (decryptedPart as Multipart).Parts;
					else if (decryptedPart.ContentType.MediaType == "message/rfc822")
					{
						MailMessage messageBody = new MailMessage();
						messageBody.Open((decryptedPart as Resource).GetContentStream());
						Headers = messageBody.Headers;
						Parts = messageBody.Parts;
					}
					else
						Parts[0] = decryptedPart;
				}
			}

			// The message always ends up holding parts, so a non-multipart type left by unwrapping
			// (for example text/plain) is changed to Multipart.Mixed.
			if (!ContentType.MediaType.StartsWith("multipart", StringComparison.OrdinalIgnoreCase))
				ContentType.MediaType = Multipart.Mixed;

			return signer;
		}

		/// <summary>
		///		Helper method overload for <see cref="SecureDecode(X509Certificate2Collection, Boolean)" />
		///	</summary>
		public SignerInfoCollection SecureDecode()
		{
			// Defaults: the My store is searched for a decrypting certificate, and signer
			// certificates are imported into the AddressBook store.
			return this.SecureDecode(null, true);
		}

		/// <summary>
		///		Encrypts the message body as an S/MIME-compliant enveloped message.
		///	</summary>
		/// <param name="encryptingCertificates">
		///		Collection of X509 certificates that are used to encrypt the message. If null, the To, Cc, and Bcc recipients
		///		are identified and the corresponding certificates searched for in the local AddressBook store.
		///	</param>
		/// <param name="encryptingAlgorithm">
		///		Indicates the message encryption algorithm.
		///	</param>
		/// <param name="includeHeaders">
		///		True to encrypt message headers, false to leave them unencrypted.
		///	</param>
		public void SecureEncrypt(X509Certificate2Collection encryptingCertificates, 
			EncryptingAlgorithm encryptingAlgorithm, bool includeHeaders)
		{
			if (encryptingCertificates == null)
				encryptingCertificates = new X509Certificate2Collection();
			if (encryptingCertificates.Count == 0)
			{
				MailAddressCollection to = new MailAddressCollection();
				if (!String.IsNullOrEmpty(To))
					to.Add(To);
				if (!String.IsNullOrEmpty(Cc))
					to.Add(Cc);
				if (!String.IsNullOrEmpty(Bcc))
					to.Add(Bcc);
				if (to.Count == 0)
					throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoRecipients"));

				X509Store addressBook = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
				addressBook.Open(OpenFlags.ReadOnly);
				foreach (MailAddress address in to)
				{
					// Only user@host is compared, so display names in To, Cc and Bcc do not affect
					// the match. The first AddressBook certificate with that e-mail name is used.
					string lookup = address.User + "@" + address.Host;
					bool found = false;
					foreach (X509Certificate2 x509 in addressBook.Certificates)
					{
						string name = x509.GetNameInfo(X509NameType.EmailName, false);
						if (name.Equals(lookup, StringComparison.OrdinalIgnoreCase))
						{
							found = true;
							encryptingCertificates.Add(x509);
							break;
						}
					}
					// This throws before anything is encrypted, so the message is left unchanged
					// when any recipient has no certificate.
					if (!found)
						throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoCertificate") + " " + lookup);
				}
			}

			// The content is captured before Parts is replaced below.
			ContentInfo contentInfo = GetContentInfo(includeHeaders, false);
			AlgorithmIdentifier ai = null;
			switch (encryptingAlgorithm)
			{
				case EncryptingAlgorithm.Aes128:		// 128-bit key
					ai = new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.2"));
					break;
				case EncryptingAlgorithm.Aes192:		// 192-bit key
					ai = new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.22"));
					break;
				case EncryptingAlgorithm.Aes256:		// 256-bit key
					ai = new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42"));
					break;
				case EncryptingAlgorithm.Des:
					ai = new AlgorithmIdentifier(new Oid("1.3.14.3.2.7"));
					break;
				case EncryptingAlgorithm.Rc2_40:
					// The three RC2 options share one OID and differ only in the key length passed
					// here.
					ai = new AlgorithmIdentifier(new Oid("1.2.840.113549.3.2"), 40);
					break;
				case EncryptingAlgorithm.Rc2_64:
					ai = new AlgorithmIdentifier(new Oid("1.2.840.113549.3.2"), 64);
					break;
				case EncryptingAlgorithm.Rc2_128:
					ai = new AlgorithmIdentifier(new Oid("1.2.840.113549.3.2"), 128);
					break;
				case EncryptingAlgorithm.Rc4:
					ai = new AlgorithmIdentifier(new Oid("1.2.840.113549.3.4"));
					break;
				case EncryptingAlgorithm.TripleDes:
					ai = new AlgorithmIdentifier(new Oid("1.2.840.113549.3.7"));
					break;
			}
			EnvelopedCms encryptedCms = new EnvelopedCms(contentInfo, ai);

			CmsRecipientCollection recipients = new CmsRecipientCollection(SubjectIdentifierType.Unknown, encryptingCertificates);
			encryptedCms.Encrypt(recipients);

			byte[] encodedMessage = encryptedCms.Encode();
			Attachment enveloped = new Attachment(encodedMessage, "smime.p7m");
			// The smime-type parameter is what makes SecureEncoding report Encrypted on the
			// receiving side.
			enveloped.ContentType.Parameters.Add(MimeConstants.SmimeTypeParameter, MimeConstants.EnvelopedDataSmimeType);

			ContentType = enveloped.ContentType;
			Parts.Clear();
			Parts.Add(enveloped);
		}

		/// <summary>
		///		Helper method overload for <see cref="SecureEncrypt(X509Certificate2Collection, EncryptingAlgorithm, Boolean)" />
		///	</summary>
		public void SecureEncrypt()
		{
			// Defaults: recipient certificates come from the AddressBook store, the algorithm is
			// TripleDes, and headers are not encrypted.
			SecureEncrypt(null, EncryptingAlgorithm.TripleDes, false);
		}

		private ContentInfo GetContentInfo(bool includeHeaders, bool detached)
		{
			if (includeHeaders && !detached)
			{
				// encrypt/sign headers + content
				Resource rfc822 = new Resource(ToArray(true));
				rfc822.ContentType = new ContentType("message/rfc822");
				return new ContentInfo(rfc822.ToArray(true));
			}
			else if (Parts.Count == 1)
			{
				// encrypt/sign content
				return new ContentInfo(Parts[0].ToArray(true));
			}
			else
			{
				// encrypt/sign content; need to create a temp multipart to hold body parts
				Multipart temp = new Multipart(ContentType.MediaType);
				// For a detached signature the body parts are wrapped in one multipart that
				// becomes Parts[0]. SecureSign then appends the signature as Parts[1], which is
				// the two-part shape SecureDecode checks for.
				if (detached)
				{
					temp.Parts = Parts;
					Parts = new MultipartContent();
					Parts.Add(temp);
				}
				else
					temp.Parts = Parts;

				return new ContentInfo(temp.ToArray(true));
			}
		}

		/// <summary>
		///		Signs a message.
		///	</summary>
		/// <param name="signingCertificate">
		///		Certificate to use for signing. If null, a search will be performed for a suitable certificate in the local My store.
		///		It is expected, but not required, that the Email property of the issuer certificate is the sender of the message so that the recipient 
		///		can identify the certificate.
		///	</param>
		/// <param name="includeOption">
		///		Indicates how much of the certificate chain should be included in the signed PKCS-7 envelope.
		///	</param>
		/// <param name="digestAlgorithm">
		///		Indicates the algorithm used to compute the signature. Choices are SHA1, the default, SHA256 and MD5.
		///	</param>
		/// <param name="detached">
		///		If true, this method creates a message where the message content and the signature are kept separate. The signature is sent as an additional part.
		///		False (the default) encapsulates the message in a PKCS-7-compliant envelope.
		///	</param>
		/// <param name="includeHeaders">
		///		True to include message headers. By default, the signature covers only the content (body) of the message, not its headers.
		///		This parameter is unused of <paramref name="detached" /> is true.
		///	</param>
		/// <returns>
		///		An X509 Certificate collection containing any certificates that were included.
		///	</returns>
		/// <remarks>
		///		The local MY certificate store is searched for a certificate that matches the message From property.
		///	</remarks>
		public X509Certificate2Collection SecureSign(X509Certificate2 signingCertificate, 
			X509IncludeOption includeOption, DigestAlgorithm digestAlgorithm, bool detached, bool includeHeaders)
		{
			if (signingCertificate == null)
			{
				// look up certificate in MY store
				if (String.IsNullOrEmpty(From))
					throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoFrom"));
				MailAddress sender = new MailAddress(From);
				string lookup = sender.User + "@" + sender.Host;
				// The My store is searched because signing needs the sender's own certificate with
				// its private key.
				X509Store addressBook = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				addressBook.Open(OpenFlags.ReadOnly);
				foreach (X509Certificate2 x509 in addressBook.Certificates)
				{
					string name = x509.GetNameInfo(X509NameType.EmailName, false);
					if (name.Equals(lookup, StringComparison.OrdinalIgnoreCase))
					{
						signingCertificate = x509;
						break;
					}
				}
				if (signingCertificate == null)
					throw new InvalidOperationException(LocalizedStrings.LocalizeString("NoSigningCertificate") + " " + lookup);
			}

			ContentInfo contentInfo = GetContentInfo(includeHeaders, detached);
			SignedCms signedCms = new SignedCms(contentInfo, detached);
			CmsSigner cmsSigner = new CmsSigner(signingCertificate);
			cmsSigner.IncludeOption = includeOption;
			switch (digestAlgorithm)
			{
				case DigestAlgorithm.Md5:
					cmsSigner.DigestAlgorithm = new Oid("1.2.840.113549.2.5");
					break;
				case DigestAlgorithm.Sha1:
					cmsSigner.DigestAlgorithm = new Oid("1.3.14.3.2.26");
					break;
				case DigestAlgorithm.Sha256:
					cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
					break;
			}
			signedCms.ComputeSignature(cmsSigner);

			byte[] digitalSignature = signedCms.Encode();
			if (detached)
			{
				Attachment signature = new Attachment(digitalSignature, "smime.p7s");
				SetContentType(MimeConstants.MultipartSignedType);
				ContentType.Parameters.Add("protocol", MimeConstants.Pkcs7SignatureType);

				// micalg must name the same digest that was used to compute the signature.
				if (digestAlgorithm == DigestAlgorithm.Md5)
					ContentType.Parameters.Add("micalg", "md5");
				else if (digestAlgorithm == DigestAlgorithm.Sha256)
					ContentType.Parameters.Add("micalg", "sha-256");
				else
					ContentType.Parameters.Add("micalg", "sha1");

				// The signature goes after the signed content part, giving the content/signature
				// order of multipart/signed.
				Parts.Add(signature);
			}
			else
			{
				Attachment signature = new Attachment(digitalSignature, "smime.p7m");
				signature.ContentType.Parameters.Add(MimeConstants.SmimeTypeParameter, MimeConstants.SignedDataSmimeType);

				ContentType = signature.ContentType;
				Parts.Clear();
				Parts.Add(signature);
			}

			return signedCms.Certificates; 
		}

		/// <summary>
		///		Helper method overload for <see cref="SecureSign(X509Certificate2, X509IncludeOption, DigestAlgorithm, Boolean, Boolean)" />
		///	</summary>
		public X509Certificate2Collection SecureSign()
		{
			// Defaults: detached signature, SHA-1, chain without the root, headers not covered.
			return this.SecureSign(null, X509IncludeOption.ExcludeRoot, DigestAlgorithm.Sha1, true, false);
		}

#endregion S/MIME

		/// <summary>
		///		Email address(es) of the blind carbon copy recipients.
		///	</summary>
		/// <remarks>
		///		This email address will NOT be visible to other recipients. Multiple e-mail addresses, if any, are comma-delineated.
		///	</remarks>
		public string Bcc
		{
			get { return _bcc; }
			set
			{
				// Only validates: MailAddressCollection.Add throws FormatException on an
				// unparsable list. The value is kept in a field, not in Headers.
				if (!String.IsNullOrEmpty(value))
				{
					MailAddressCollection addrs = new MailAddressCollection();
					addrs.Add(value);
				}
				_bcc = value;
			}
		}
		private string _bcc = String.Empty;

		/// <summary>
		///		Email address(es) of the carbon copy recipients.
		///	</summary>
		/// <remarks>
		///		This email address will be visible to other recipients. Multiple e-mail addresses, if any, are comma-delineated.
		///	</remarks>
		public string Cc
		{
			get { return Headers.Cc; }
			set { Headers.Cc = value; }
		}

		/// <summary>
		///		Specifies the date the message was composed.
		///		If the Date header is unavailable or invalid, this property returns
		///		<see cref="System.DateTime.MinValue" />.
		///	</summary>
		public DateTime Date
		{
			get { return Headers.Date; }
			set { Headers.Date = value; }
		}

		/// <summary>
		///		Email address of the message sender.
		///	</summary>
		public string From
		{
			get { return Headers.From; }
			set { Headers.From = value; }
		}

		/// <summary>
		///		Specifies the priority level of the message.
		///		If the Priority header is unavailable or invalid, this property returns
		///		<see cref="Briderix.Mail.Priority.None" />.
		///	</summary>
		public Priority Priority
		{
			get { return Headers.Priority; }
			set { Headers.Priority = value; }
		}

		/// <summary>
		///		Email address(es) of recipients to reply to when replying to the message.
		///	</summary>
		public string ReplyTo
		{
			get { return Headers.ReplyTo; }
			set { Headers.ReplyTo = value; }
		}

		/// <summary>
		///		Email address(es) of the senders of the message.
		///	</summary>
		/// <remarks>
		///		This property should usually be null (empty). It is primarily intended to accommodate situations
		///		where the From property contains a group address and the specific individual who composed and
		///		sent the message needs to be identified.
		///	</remarks>
		public string Sender
		{
			get { return Headers.Sender; }
			set { Headers.Sender = value; }
		}

		/// <summary>
		///		Text description or keywords associated with the message.
		///	</summary>
		public string Subject
		{
			// A message without a Subject header returns an empty string rather than null.
			get { return Headers.ContainsKey("Subject") ? Headers["Subject"].Body : string.Empty; }
			set { Headers.SetValue("Subject", value); }
		}

		/// <summary>
		///		Email address(es) of the recipients.
		///	</summary>
		/// <remarks>
		///		Multiple e-mail addresses, if any, are comma-delineated.
		///	</remarks>
		public string To
		{
			get { return Headers.To; }
			set { Headers.To = value; }
		}

#region forward/reply methods

		/// <summary>
		///		Forwards a message using the specified format.
		///	</summary>
		/// <param name="from">E-mail address of the new sender.</param>
		/// <param name="to">E-mail address(es) of the new recipient(s).</param>
		/// <param name="comment">Text that is sent as part of the forwarded message.</param>
		/// <param name="format">
		///		Indicates if the message is forwarded as a standard message with the original message inserted after the comment,
		///		as a new message with an attached copy of the original message, as an exact replica of the original message with 
		///		a new endpoint or recipient, or as an alternate view that shows the original message including a copy of any original
		///		attachments.
		///	</param>
		/// <returns>A new message object.</returns>
		public MailMessage Forward(string from, string to, string comment, ForwardFormat format)
		{
			switch (format)
			{
				case ForwardFormat.Alternative:
					return this.ForwardAlternative(from, to, comment);
				case ForwardFormat.Attachment:
					return this.ForwardAttachment(from, to, comment);
				case ForwardFormat.Redirect:
					return this.ForwardRedirect(from, to, comment);
				case ForwardFormat.Standard:
					return this.ForwardStandard(from, to, comment);
			}
			// Unknown format values return null.
			return null;
		}

		// multipart/alternative, original mesage as TEXT or HTML part
		private MailMessage ForwardAlternative(string from, string to, string comment)
		{
			MailMessage forward = new MailMessage();
			forward.ContentType.MediaType = Multipart.Alternative;
			forward.Subject = "Fwd: " + Subject;
			forward.From = from;
			forward.To = to;
			forward.Parts.Add(new Textpart(comment));
			// The comment comes first and the original content last, so the original is the
			// preferred alternative.
			if (Parts.Count == 1)
				forward.Parts.Add(Parts[0].Clone() as Part);
			else if (Parts.Count > 1)
			{
				Multipart alternativeParts = new Multipart();
				alternativeParts.Parts = Parts.Clone() as MultipartContent;
				forward.Parts.Add(alternativeParts);
			}
			return forward;
		}

		//The message has the comment as plain text and the original message as an attached .eml file.
		private MailMessage ForwardAttachment(string from, string to, string comment)
		{
			MailMessage forward = new MailMessage();
			forward.Subject = "Fwd: " + Subject;
			forward.From = from;
			forward.To = to;
			forward.Parts.Add(new Textpart(comment));

			if (Attachment.DecodeToMemory)
			{
				using (MemoryStream encodedStream = new MemoryStream())
				{
					Save(encodedStream);
					Attachment attachedMessage = new Attachment(encodedStream.ToArray(), 
						String.Join(String.Empty, Subject.Split(Path.GetInvalidFileNameChars())) + ".eml");
					attachedMessage.ContentType = new ContentType("message/rfc822");
					forward.Parts.Add(attachedMessage);
				}
			}
			else
			{
				// Without in-memory decoding, the saved copy goes to a randomly named file in
				// Attachment.Directory. CreateDirectory does nothing if the folder already exists.
				Directory.CreateDirectory(Attachment.Directory);
				FileInfo encodedMessage = new FileInfo(Path.Combine(Attachment.Directory, Path.GetRandomFileName()));
				using (FileStream output = encodedMessage.OpenWrite())
				{
					Save(output);
				}
				Attachment attachedMessage = new Attachment(encodedMessage.FullName, String.Join(String.Empty, Subject.Split(Path.GetInvalidFileNameChars())) + ".eml");
				attachedMessage.ContentType = new ContentType("message/rfc822");
				attachedMessage.SavedFilePath = encodedMessage.FullName;
				forward.Parts.Add(attachedMessage);
			}

			return forward;
		}

		// message is re-sent whole with new From and To headers
		private MailMessage ForwardRedirect(string from, string to, string comment)
		{
			MailMessage forward = this.Clone() as MailMessage;
			forward.From = from;
			forward.To = to;
			// Every other header, including Subject, is kept. Clearing Cc, Bcc and Sender leaves
			// the new To as the only recipients.
			forward.Cc = null;
			forward.Bcc = null;
			forward.Sender = null;
			forward.Parts.Insert(0, new Textpart(comment));
			return forward;
		}

		// message with comment inserted above original message text
		private MailMessage ForwardStandard(string from, string to, string comment)
		{
			MailMessage forward = new MailMessage();
			forward.Subject = "Fwd: " + Subject;
			forward.From = from;
			forward.To = to;
			forward.Parts = Parts.Clone() as MultipartContent;
			// The comment is joined to the text with no separator.
			forward.Text = comment + forward.Text;
			return forward;
		}

		/// <summary>
		///		Creates a new e-mail message as a reply to the falling message, with the new message content and 
		///		addressing plus the original message appended at the bottom.
		///	</summary>
		/// <param name="from">E-mail address of the new sender.</param>
		/// <param name="text">E-mail body in text format.</param>
		public MailMessage Reply(string from, string text)
		{
			MailMessage reply = new MailMessage();
			// The original content type is kept so the cloned parts stay under the same multipart
			// type once the reply text is inserted.
			reply.ContentType = new ContentType(this.ContentType.ToString());
			// Reply-To takes precedence over From. With neither set, To stays empty.
			if (!String.IsNullOrEmpty(ReplyTo))
				reply.To = ReplyTo;
			else if (!String.IsNullOrEmpty(From))
				reply.To = From;
			reply.From = from;
			reply.Subject = "Re: " + Subject;
			reply.Parts = Parts.Clone() as MultipartContent;
			reply.Parts.Insert(0, new Textpart(text));

			return reply;
		}

		/// <summary>
		///		Creates a new e-mail message as a reply all to the falling message, with the new message content and 
		///		addressing plus the original message appended at the bottom.
		///	</summary>
		/// <param name="from">E-mail address of the new sender.</param>
		/// <param name="text">E-mail body in text format.</param>
		public MailMessage ReplyAll(string from, string text)
		{
			MailMessage reply = this.Reply(from, text);
			MailAddressCollection to = new MailAddressCollection();

			if (!String.IsNullOrEmpty(To))
				to.Add(To);
			if (!String.IsNullOrEmpty(Cc))
				to.Add(Cc);

			if (!String.IsNullOrEmpty(from))
			{
				MailAddress msgFrom = new MailAddress(from);
				// Walks backwards so RemoveAt does not shift entries that have not been checked
				// yet. The comparison is by exact address string.
				for (int i = (to.Count - 1); i >= 0; i--)
				{
					if (to[i].Address == msgFrom.Address)
						to.RemoveAt(i);
				}
			}

			// Original To and Cc recipients go into Cc. To keeps the address chosen by Reply.
			reply.Cc = to.ToString();
			return reply;
		}

#endregion forward/reply methods

		/// <summary>
		///		[INTERNAL USE ONLY] ICloneable.Clone() member implementation.
		///	</summary>
		public override object Clone()
		{
			// This constructor does not add the default Date and MIME-Version headers, so the
			// clone gets only the copied headers.
			MailMessage clone = new MailMessage(Headers.Copy());
			clone.CopyMultipartFrom(this);
			// Bcc is copied separately because it is held in a field, not in Headers.
			clone.Bcc = Bcc;
			return clone;
		}

		/// <summary>
		///		Gets or sets the maximum line length that will be processed when reading
		///		a multipart/* message. The default value is 998.
		///	</summary>
		public static int MaxEncodedLineLength = 998;	// 998 as per RFC2822
	}
}
