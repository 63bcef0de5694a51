/*
 * Implements the modified UTF-7 encoding used for IMAP mailbox names as a System.Text.Encoding.
 * Printable ASCII from space to tilde passes through as single bytes, and '&' is written as "&-".
 * Any run of other characters is written as '&', then the run's UTF-16 big-endian bytes in base64
 * with ',' in place of '/' and without '=' padding, then '-'. GetBytes and GetChars walk the
 * input, track where a shifted run began, and hand each run to EncodeSegment or DecodeSegment. The
 * count methods call the same walkers with a null output array, so counting and writing share one
 * code path.
 */
using System;
using System.Text;

namespace Briderix.Mail
{
    public class ImapUTF7 : System.Text.Encoding
    {
        /// <summary>
        /// Byte codes of the marker characters that the encoder writes and the decoder matches;
        /// each field name gives its character.
        /// </summary>
        private static System.Byte AmpersandByte = 38;
        private static System.Byte CommaByte = 44;
        private static System.Byte MinusByte = 45;
        private static System.Byte SlashByte = 47;

        public ImapUTF7()
        {
        }

        /// <summary>
        /// Gets its result by encoding chars[charIndex .. charIndex+charCount) as big-endian UTF-16
        /// with no byte-order mark, converting to base64, swapping '/' for ',' and dropping '='
        /// padding. The ASCII result is copied to bytes at byteIndex only when bytes is non-null,
        /// and its length is returned in both cases. Example: 'é' (U+00E9) gives the bytes 00 E9,
        /// then "AOk=", then "AOk", so 3 is returned.
        /// </summary>
        private int EncodeSegment(char[] chars, int charIndex, int charCount, System.Byte[] bytes, int byteIndex)
        {
            System.Text.UnicodeEncoding unicodeEncoding = new System.Text.UnicodeEncoding(true, false);
            System.Byte[] buffer = unicodeEncoding.GetBytes(chars, charIndex, charCount);
            string text = System.Convert.ToBase64String(buffer);
            text = text.Replace('/', ',');
            // Padding is dropped here, so DecodeSegment must restore it from the segment length.
            text = text.TrimEnd(new char[] {'='});
            if (bytes != null)
            {
                buffer = System.Text.Encoding.ASCII.GetBytes(text);
                for (int i = 0; i < text.Length; i++)
                {
                    bytes[byteIndex + i] = buffer[i];
                }
            }
            return text.Length;
        }

        /// <summary>
        /// Reverses EncodeSegment and returns the number of UTF-16 code units, which is the decoded
        /// byte count divided by two. Example: "AOk" has length 3, so one '=' is added; it decodes
        /// to 2 bytes and 1 char is returned.
        /// </summary>
        private int DecodeSegment(System.Byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            int i;
            // The ',' to '/' rewrite below works on this copy, so the caller's buffer keeps its
            // original bytes.
            bytes = (System.Byte[])bytes.Clone();
            for (i = byteIndex; i < byteIndex + byteCount; i++)
            {
                if (bytes[i] == ImapUTF7.CommaByte)
                {
                    bytes[i] = ImapUTF7.SlashByte;
                }
            }
            string s = System.Text.Encoding.ASCII.GetString(bytes, byteIndex, byteCount);
            // Base64 needs a multiple of four characters: two left over takes "==", three takes
            // "=", and zero needs nothing.
            if (s.Length % 4 == 2)
            {
                s += "==";
            }
            else if (s.Length % 4 == 3)
            {
                s += "=";
            }
            System.Byte[] decoded = System.Convert.FromBase64String(s);
            if (chars != null)
            {
                System.Text.UnicodeEncoding unicodeEncoding = new System.Text.UnicodeEncoding(true, false);
                char[] array = unicodeEncoding.GetChars(decoded);
                for (i = 0; i < array.Length; i++)
                {
                    chars[i + charIndex] = array[i];
                }
            }
            return decoded.Length / 2;
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return this.GetBytes(chars, index, count, null, 0);
        }

        /// <summary>
        /// runStart is -1 while in direct ASCII mode; otherwise it holds the index where the
        /// current shifted run began. length counts output bytes and is also the next write
        /// position. Example: "a€" gives 'a', then '&amp;' when '€' (U+20AC) starts a run; at the
        /// end the run encodes 20 AC as "IKw" and '-' follows, so "a&amp;IKw-" is 6 bytes.
        /// </summary>
        public override int GetBytes(char[] chars, int charIndex, int charCount, System.Byte[] bytes, int byteIndex)
        {
            int runStart = -1;
            int length = 0;
            for (int i = charIndex; i < charCount + charIndex; i++)
            {
                // A printable character closes any open run before it is copied.
                if (chars[i] >= ' ' && chars[i] <= '~')
                {
                    if (runStart != -1)
                    {
                        length += this.EncodeSegment(chars, runStart, i - runStart, bytes, length);
                        if (bytes != null)
                        {
                            bytes[length] = ImapUTF7.MinusByte;
                        }
                        length++;
                        runStart = -1;
                    }
                    if (bytes != null)
                    {
                        bytes[length] = (System.Byte)chars[i];
                    }
                    length++;
                    // A literal '&' is followed by '-' so that the decoder reads "&-" as an
                    // ampersand and not as the start of a run.
                    if (chars[i] == '&')
                    {
                        if (bytes != null)
                        {
                            bytes[length] = ImapUTF7.MinusByte;
                        }
                        length++;
                    }
                }
                else
                {
                    if (runStart == -1)
                    {
                        if (bytes != null)
                        {
                            bytes[length] = ImapUTF7.AmpersandByte;
                        }
                        length++;
                        runStart = i;
                    }
                }
            }
            // Input that ends inside a run still gets the run encoded and closed with '-'.
            if (runStart != -1)
            {
                length += this.EncodeSegment(chars, runStart, charCount + charIndex - runStart, bytes, length);
                if (bytes != null)
                {
                    bytes[length] = ImapUTF7.MinusByte;
                }
                length++;
            }
            return length;
        }

        public override int GetCharCount(System.Byte[] bytes, int index, int count)
        {
            return this.GetChars(bytes, index, count, null, 0);
        }

        /// <summary>
        /// Outside a run, each byte becomes one char. "&amp;-" yields '&amp;' and the loop skips
        /// the '-'. Any other '&amp;' starts a run at the following byte. Inside a run, bytes are
        /// skipped until '-', and then DecodeSegment converts the bytes in between. A run with no
        /// closing '-' before the end produces no characters.
        /// </summary>
        public override int GetChars(System.Byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            int runStart = -1;
            int length = 0;
            for (int i = byteIndex; i < byteCount + byteIndex; i++)
            {
                if (runStart == -1)
                {
                    if (bytes[i] != ImapUTF7.AmpersandByte)
                    {
                        if (chars != null)
                        {
                            chars[length] = (char)bytes[i];
                        }
                        length++;
                    }
                    else
                    {
                        if (bytes[i + 1] == ImapUTF7.MinusByte)
                        {
                            if (chars != null)
                            {
                                chars[length] = '&';
                            }
                            length++;
                            i++;
                        }
                        else
                        {
                            runStart = i + 1;
                        }
                    }
                }
                else
                {
                    if (bytes[i] == ImapUTF7.MinusByte)
                    {
                        length += this.DecodeSegment(bytes, runStart, i - runStart, chars, length);
                        runStart = -1;
                    }
                }
            }
            return length;
        }

        /// <summary>
        /// Worst case is 3.5 bytes per char plus 2, truncated to int; for example, 4 chars gives
        /// 16.
        /// </summary>
        public override int GetMaxByteCount(int charCount)
        {
            return (int)(2 + charCount * 3.5);
        }

        /// <summary>
        /// Each input byte produces at most one char, so the byte count is the bound.
        /// </summary>
        public override int GetMaxCharCount(int byteCount)
        {
            return byteCount;
        }
    }
}
