namespace Briderix.Mail
{
	using System;
	using System.Globalization;
	using System.Net.Mail;

	/// <summary>
	/// One search key with its argument, rendered as the upper-case criterion name followed by the
	/// argument.
	/// </summary>
	public class ImapSearchParameter
	{
		/// <summary>
		/// The constructor for the <see cref="ImapSearchParameter"/> object.
		/// </summary>
		public ImapSearchParameter()
		{
		}

		/// <summary>
		/// The constructor for the <see cref="ImapSearchParameter"/> object.
		/// </summary>
		/// <param name="criterion">The <see cref="ImapCriterion"/> type to search on.</param>
		/// <param name="parameter">The search option.</param>
		public ImapSearchParameter(ImapCriterion criterion, string parameter)
		{
			Criterion = criterion;

			switch (Criterion)
			{
				case ImapCriterion.Bcc:
				case ImapCriterion.Body:
				case ImapCriterion.Cc:
				case ImapCriterion.From:
				case ImapCriterion.Subject:
				case ImapCriterion.Text:
				case ImapCriterion.To:
					// String criteria are sent as a quoted string, which cannot span lines, so CR
					// or LF is refused. Backslashes are escaped before quotes so the added escapes
					// are not doubled. For example, a"b\ becomes "a\"b\\".
					if (parameter.IndexOfAny(Imap.CrLfChars) != -1)
						throw new ArgumentException(null, "parameter");
					Parameter = "\"" + parameter.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
					break;
				default:
					// All other criteria take the parameter exactly as given.
					Parameter = parameter;
					break;
			}
		}

		/// <summary>
		/// Gets/Sets the criterion to search by.
		/// </summary>
		public ImapCriterion Criterion { get; set; }

		/// <summary>
		/// Gets/Sets the options to search by.
		/// </summary>
		public string Parameter { get; set; }

		/// <summary>
		/// Converts the ImapSearchOption to its string representation.
		/// </summary>
		/// <returns>The search option as a string.</returns>
		public override string ToString()
		{
			string text = GetCriterionName(null);

			text = text.ToUpper(CultureInfo.InvariantCulture);
			// A null or empty Parameter leaves only the name; for example, NotSeen with no
			// parameter gives UNSEEN.
			if (Parameter != null && Parameter.Length > 0)
				text = text + " " + Parameter;

			return text;
		}

		/// <summary>
		/// Converts the ImapSearchOption to its string representation.
		/// </summary>
		/// <param name="provider">This parameter is ignored.</param>
		/// <returns>The search option as a string.</returns>
		public virtual string ToString(IFormatProvider provider)
		{
			string text = GetCriterionName(provider);

			text = text.ToUpper(CultureInfo.InvariantCulture);
			if (Parameter != null && Parameter.Length > 0)
				text = text + " " + Parameter;

			return text;
		}

		private string GetCriterionName(IFormatProvider provider)
		{
			switch (Criterion)
			{
				// The Not members map to IMAP's UN keywords. Every other criterion is sent as its
				// enum name in upper case.
				case ImapCriterion.NotAnswered:
					return "UNANSWERED";
				case ImapCriterion.NotDeleted:
					return "UNDELETED";
				case ImapCriterion.NotDraft:
					return "UNDRAFT";
				case ImapCriterion.NotFlagged:
					return "UNFLAGGED";
				case ImapCriterion.NotKeyword:
					return "UNKEYWORD";
				case ImapCriterion.NotSeen:
					return "UNSEEN";
				default:
					return Criterion.ToString().ToUpperInvariant();
			}
		}
	}
}
