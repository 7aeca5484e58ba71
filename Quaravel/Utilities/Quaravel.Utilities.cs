namespace Quaravel.Utilities {
    internal static class StringExtensions {
        /// <summary>
        /// Widens to long so int and long values share one formatter.
        /// </summary>
        public static string FormatInteger(this int pValue) {
            return FormatInteger((long)pValue);
        }
        public static string FormatIntegerWithExplicitSign(this int pValue) {
            return FormatInteger((long)pValue, true);
        }
        public static string FormatInteger(this long pValue) {
            return FormatInteger(pValue, false);
        }
        /// <summary>
        /// Writes digits right to left into a fixed buffer, putting DigitGroupSeparator before
        /// every DigitGroupCount digits. For example, 1234567 gives "1,234,567", and -1234 gives
        /// "-1,234". long.MinValue makes Math.Abs throw an OverflowException.
        /// </summary>
        private static string FormatInteger(this long pValue, bool pAddSignForPositiveNumbers) {
            // Special case: input value is zero, just return 0.
            if (pValue == 0) {
                return "0";
            }

            // Create an array of character digits.
            // This array will then be populated by successively taking the
            // decimal representation of the input, modulo 10.
            // When the input value is exhausted, we stop.
            char[] digits = new char[32];

            long value = System.Math.Abs(pValue);

            int i;
            // The loop runs while value is nonzero, so a separator is never written ahead of the
            // leading digit.
            for (i = digits.Length - 1; value > 0 && i >= 0; i--) {
                // (digits.Length - i) counts the slots used from the right, starting at 1. With a
                // group count of 3, every 4th slot (4, 8, 12...) is a separator.
                if ((digits.Length - i) % (DigitGroupCount + 1) == 0) {
                    digits[i] = DigitGroupSeparator;
                    // A separator slot uses up a position but no digit, so value is left
                    // unchanged.
                    continue;
                }

                digits[i] = (char)('0' + value % 10);
                value /= 10;
            }

            // After the loop, i points at the first free slot left of the leading digit, so the
            // sign goes there and i moves past it.
            if (pValue < 0) {
                digits[i--] = '-';
            }
            else if (pValue > 0 && pAddSignForPositiveNumbers) {
                digits[i--] = '+';
            }

            // Takes the chars from i + 1 to the end of the buffer, which is every character
            // written.
            return new string(digits, i + 1, digits.Length - 1 - i);
        }

        private static readonly char[] _hexCharacters = new[] {
            '0', '1', '2', '3', '4', '5', '6', '7',
            '8', '9', 'a', 'b', 'c', 'd', 'e', 'f',
        };

        /// <summary>
        /// These are paired by index with _romanNumerals and sorted from largest to smallest, so
        /// the greedy loop below emits subtractive pairs such as CM and IV.
        /// </summary>
        private static readonly int[] _romanNumeralValues = new[] {
                                1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1,
                            };

        private static readonly string[] _romanNumerals = new[] {
                                "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I",
                            };

        public static char DigitGroupSeparator = ',';
        public static int DigitGroupCount = 3;

        /// <summary>
        /// Greedy conversion, for example 1994 becomes "MCMXCIV". Zero or a negative input returns
        /// an empty string. There is no upper limit, so 5000 becomes "MMMMM".
        /// </summary>
        public static string ToRomanNumerals(this int pInput) {
            var output = new System.Text.StringBuilder();
            for (var i = 0; i < _romanNumeralValues.Length; i++) {
                while (pInput >= _romanNumeralValues[i]) {
                    pInput -= _romanNumeralValues[i];
                    output.Append(_romanNumerals[i]);
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes two lowercase characters per byte, high nibble first. For example, {0x0A, 0xFF}
        /// becomes "0aff".
        /// </summary>
        public static string ToHexString(this byte[] pBytes) {
            var hex = new char[pBytes.Length * 2];
            for (var i = 0; i < pBytes.Length; i++) {
                hex[i * 2] = _hexCharacters[(pBytes[i] >> 4) & 0xf];
                hex[i * 2 + 1] = _hexCharacters[pBytes[i] & 0xf];
            }
            return new string(hex);
        }

        /// <summary>
        /// Uses char.IsLetterOrDigit, so non-ASCII letters and digits also count. An empty or null
        /// string returns false.
        /// </summary>
        public static bool IsAlphanumeric(this string pString) {
            if (string.IsNullOrEmpty(pString)) {
                return false;
            }

            for (var i = 0; i < pString.Length; i++) {
                if (!char.IsLetterOrDigit(pString[i])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit. A sign, a decimal point or whitespace
        /// makes this return false.
        /// </summary>
        public static bool IsNumeric(this string pString) {
            if (string.IsNullOrEmpty(pString)) {
                return false;
            }

            for (var i = 0; i < pString.Length; i++) {
                if (!char.IsDigit(pString[i])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Accepts letters and digits only, with no leading digit, so an underscore makes this
        /// return false.
        /// </summary>
        public static bool IsValidCSharpIdentifier(this string pString) {
            if (string.IsNullOrEmpty(pString) || char.IsDigit(pString[0]) || !pString.IsAlphanumeric()) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// charCount holds the room left on the current line, and each word uses its length plus
        /// one trailing space. A word longer than the limit still goes on a line of its own without
        /// being split. Runs of separators produce empty words, and each one uses 1 slot.
        /// </summary>
        public static string WordWrap(this string pString, int pMaxCharactersPerLine) {
            if (string.IsNullOrEmpty(pString)) {
                return string.Empty;
            }

            var charCount = pMaxCharactersPerLine;
            var words = pString.Split(' ', '\t', '\n');
            var output = new System.Text.StringBuilder();
            foreach (var word in words) {
                if (word.Length + 1 > charCount) {
                    output.Append('\n');
                    // The new line starts with this word. For example, a limit of 10 and the word
                    // "abcdef" leave 4 slots.
                    charCount = pMaxCharactersPerLine - word.Length;
                }
                else {
                    charCount -= (word.Length + 1);
                }
                output.Append(word).Append(" ");
            }

            // Trim removes the final trailing space and a leading '\n' added when the first word
            // did not fit.
            return output.ToString().Trim();
        }

        public static string Base64Encode(this byte[] pBytes) {
            return System.Convert.ToBase64String(pBytes);
        }

        public static string Base64Encode(this byte[] pBytes, int pLength) {
            return System.Convert.ToBase64String(pBytes, 0, pLength);
        }

        public static byte[] Base64Decode(this string pString) {
            return System.Convert.FromBase64String(pString);
        }

        /// <summary>
        /// The backslash has to be doubled first. Otherwise the backslashes added by the later
        /// replacements would be doubled as well.
        /// </summary>
        public static string Escape(this string pString) {
            var output = new System.Text.StringBuilder(pString);
            output = output.Replace(@"\", @"\\");
            output = output.Replace("\t", @"\t");
            output = output.Replace("\r", @"\r");
            output = output.Replace("\n", @"\n");
            output = output.Replace('"'.ToString(), "\\\"");
            output = output.Replace('\''.ToString(), @"\'");
            return output.ToString();
        }

        /// <summary>
        /// Reverses Escape. An unknown sequence such as "\x" is kept as written. A lone backslash
        /// at the end is kept.
        /// </summary>
        public static string Unescape(this string pString) {
            var output = new System.Text.StringBuilder(pString.Length);
            for (var i = 0; i < pString.Length; i++) {
                if (pString[i] != '\\') {
                    output.Append(pString[i]);
                    continue;
                }

                // Moves past the backslash to the escaped character.
                i++;
                if (i >= pString.Length) {
                    output.Append('\\');
                    break;
                }

                switch (pString[i]) {
                case 't':
                    output.Append('\t');
                    break;
                case 'r':
                    output.Append('\r');
                    break;
                case 'n':
                    output.Append('\n');
                    break;
                case '\\':
                    output.Append('\\');
                    break;
                case '"':
                    output.Append('\"');
                    break;
                case '\'':
                    output.Append('\'');
                    break;
                default:
                    output.Append('\\');
                    output.Append(pString[i]);
                    break;
                }
            }

            return output.ToString();
        }
    }
}

namespace Quaravel.Utilities {
    internal class SystemInformation {
        public static int AndroidApiLevel {
            get {
                if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android) {
                    return GetAndroidSDKLevel();
                }
                // -1 means "not Android", so callers can compare the level without checking the
                // platform first.
                return -1;
            }
        }

        /// <summary>
        /// Caches the version. A null result is not cached, so the native call is made again on the
        /// next access.
        /// </summary>
        private static string _iOSVersion = null;

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern string gu_getOSVersion();

        public static string iOSVersion {
            get {
                if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer) {
                    if (string.IsNullOrEmpty(_iOSVersion)) {
                        _iOSVersion = GetIOSVersionFromNative();
                    }

                    return _iOSVersion;
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps only major.minor, for example "17.2.1" becomes "17.2". A version with no '.'
        /// returns null.
        /// </summary>
        private static string GetIOSVersionFromNative() {
            string versionNumber = gu_getOSVersion();
            string version = null;

            if (!string.IsNullOrEmpty(versionNumber)) {
                string[] components = versionNumber.Split('.');
                if (components.Length >= 2) {
                    version = components[0];
                    version += ".";
                    version += components[1];
                }
            }

            return version;
        }

        private static int GetAndroidSDKLevel() {
            // Reads android.os.Build.VERSION.SDK_INT through JNI on every call. "I" is the JNI
            // signature for an int field.
            System.IntPtr clazz = UnityEngine.AndroidJNI.FindClass ("android/os/Build$VERSION");
            System.IntPtr fieldId = UnityEngine.AndroidJNI.GetStaticFieldID (clazz, "SDK_INT", "I");
            int sdkLevel = UnityEngine.AndroidJNI.GetStaticIntField (clazz, fieldId);
            return sdkLevel;
        }
    }
}

namespace Quaravel.Utilities {
    /// <summary>
    /// Splits text into runs of letters, runs of digits, single punctuation characters, and skips
    /// whitespace between tokens. One token can be pushed back through Peek.
    /// </summary>
    internal class TokenStream : System.IDisposable {
        public enum TokenType {
            Identifier,
            Digits,
            Punctuation,
            Whitespace,
        }

        private System.IO.TextReader _reader;
        /// <summary>
        /// The token returned by Peek is held here and returned by the next GetNextToken before the
        /// reader is touched again.
        /// </summary>
        private string _putbackToken;
        private System.Text.StringBuilder _parsingToken = new System.Text.StringBuilder(1024);
        /// <summary>
        /// Set once a reader Peek returns -1. After that, GetNextToken reports the end of the
        /// stream.
        /// </summary>
        private bool _isEof;

        public TokenStream(string pText) {
            _reader = new System.IO.StringReader(pText);
        }

        public TokenStream(System.IO.Stream pStream) {
            _reader = new System.IO.StreamReader(pStream);
        }

        #region IDisposable Members
        public void Dispose() {
            if (_reader != null) {
                _reader.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Returns the next token in the stream without advancing the reader.
        /// </summary>
        /// <returns>The next token in the stream.</returns>
        public string NearContext {
            get { return Peek(); }
        }

        /// <summary>
        /// Reads the next token from the stream.
        /// </summary>
        /// <returns>
        /// The next token from the stream, or null if the end of the stream has been reached.
        /// </returns>
        public string Read() {
            var token = string.Empty;

            TokenType type;
            // Returns null at the end of the stream, so null cannot be told apart from a missing
            // token. Use TryRead when that matters.
            return GetNextToken(out token, out type) ? token : null;
        }

        public bool TryRead(out string pToken) {
            TokenType type;
            return GetNextToken(out pToken, out type);
        }

        /// <summary>
        /// Returns the next token in the stream without advancing the reader.
        /// </summary>
        /// <returns>
        /// The next token from the stream, or null if the end of the stream has been reached.
        /// </returns>
        public string Peek() {
            // Reads the token and stores it as pushed back. The reader itself advances, so the raw
            // character reads below will not see it.
            var token = Read();
            _putbackToken = token;
            return token;
        }

        /// <summary>
        /// Reads a punctuation token from the stream.
        /// </summary>
        /// <returns>
        /// <para>
        ///   The punctuation character that was read from the stream this time.
        /// </para>
        /// <para>
        ///   If a punctuation character is not the next token read from the stream,
        ///   then this method returns \0.
        /// </para>
        /// </returns>
        public char ReadPunctuationToken() {
            // The skip happens before the pushed-back token is checked, so whitespace after a
            // peeked token is consumed here.
            SkipWhitespace();
            var token = ReadToken(TokenType.Punctuation);
            return token != null ? token[0] : '\0';
        }

        /// <summary>
        /// Reads a specific token from the stream.
        /// </summary>
        /// <param name="pExpectedType">The type of token to read.</param>
        /// <returns>The token that was read, if it matches the token type specified.</returns>
        public string ReadToken(TokenType pExpectedType) {
            string token;
            TokenType actualType;
            // The token is consumed even when its type does not match, and the method then returns
            // null.
            GetNextToken(out token, out actualType);
            return actualType == pExpectedType ? token : null;
        }

        /// <summary>
        /// Reads an expected token from the stream.
        /// </summary>
        /// <param name="pToken">
        /// The difference between this method and other methods whose names begin Read is
        /// that this does not return any value.  This method simply returns true if pToken
        /// was read from the stream, or false if it was not.</param>
        /// <returns><c>true</c> if the expected token was read from the stream; <c>false</c> otherwise.</returns>
        public bool ExpectToken(string pToken) {
            var token = Read();
            return token == pToken;
        }

        /// <summary>
        /// Reads the next token from the stream.
        /// </summary>
        /// <param name="pToken">The next token read from the stream.</param>
        /// <param name="pType">The type of the token that was read.</param>
        /// <returns><c>true</c> unless the end of the stream was reached.</returns>
        protected bool GetNextToken(out string pToken, out TokenType pType) {
            // The type of a pushed-back token is recomputed from its first character. This is
            // enough because every character of a token has the same type.
            if (!string.IsNullOrEmpty(_putbackToken)) {
                pToken = _putbackToken;
                pType = GetTokenTypeOfCharacter(_putbackToken[0]);
                _putbackToken = null;
                return true;
            }

            SkipWhitespace();

            if (_isEof) {
                pToken = null;
                // Digits here is only a placeholder, because an out parameter needs a value.
                // Callers should check the return value first.
                pType = TokenType.Digits;
                return false;
            }

            var character = (char)_reader.Read();
            pType = GetTokenTypeOfCharacter(character);

            // Punctuation characters are never grouped, so "==" gives two tokens.
            if (pType == TokenType.Punctuation) {
                pToken = character.ToString();
                return true;
            }

            _parsingToken.Length = 0;
            _parsingToken.Append(character);

            // Adds characters while they have the same type as the first one. Peek comes before
            // Read, so the first character of the next token stays in the reader.
            while (!_isEof) {
                var next = _reader.Peek();
                if (next < 0) {
                    _isEof = true;
                    break;
                }

                character = (char)next;
                if (GetTokenTypeOfCharacter(character) != pType) {
                    break;
                }

                _parsingToken.Append(character);
                _reader.Read();
            }

            pToken = _parsingToken.ToString();

            return true;
        }

        /// <summary>
        /// Read a single character. Whitespace is not skipped.
        /// </summary>
        /// <returns>Returns the character being read.</returns>
        public char ReadSingleCharacter() {
            return (char)_reader.Read();
        }

        /// <summary>
        /// Reads a specified number of characters. Whitespace is not skipped.
        /// </summary>
        /// <param name="pCount">The number of characters to read.</param>
        /// <returns>The characters being read.</returns>
        public string ReadCharacters(int pCount) {
            // If fewer than pCount characters remain, the rest of the result is '\0'.
            var buffer = new char[pCount];
            _reader.Read(buffer, 0, pCount);
            return new string(buffer);
        }

        protected TokenType GetTokenTypeOfCharacter(char pChar) {
            if (char.IsWhiteSpace(pChar)) return TokenType.Whitespace;
            if (char.IsDigit(pChar)) return TokenType.Digits;
            if (char.IsLetter(pChar)) return TokenType.Identifier;
            return TokenType.Punctuation;
        }

        protected void SkipWhitespace() {
            while (true) {
                // With a StringReader and StreamReader, we can call Peek and see if we
                // would read past the end of the stream. They will both return -1 if
                // we are at the end of the stream.
                var character = _reader.Peek();
                if (character < 0) {
                    _isEof = true;
                    break;
                }

                if (!char.IsWhiteSpace((char)character)) {
                    break;
                }

                _reader.Read();
            }
        }
    }
}

namespace Quaravel.Utilities {
    internal static class UriExtensions {
        /// <summary>
        /// Splits on '&amp;' and '='. Values are not URL-decoded. A value that contains '=' is
        /// logged and skipped, and so is an empty segment such as the one after a trailing '&amp;'.
        /// A duplicate key makes Dictionary.Add throw an ArgumentException. A null or query-less
        /// URI returns an empty dictionary.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> ExtractQueryParameters(this System.Uri pUri) {
            System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();

            if (pUri != null && !string.IsNullOrEmpty(pUri.Query)) {

                string query = pUri.Query;

                // System.Uri.Query includes the leading '?'.
                if (query.StartsWith("?")) {
                    query = query.Substring(1);
                }

                string[] keyValuePairs = query.Split('&');
                if (keyValuePairs != null && keyValuePairs.Length > 0) {
                    for (int i = 0; i < keyValuePairs.Length; ++i) {
                        string[] keyValue = keyValuePairs[i].Split('=');
                        if (keyValue.Length == 2) {
                            parameters.Add(keyValue[0], keyValue[1]);
                        } else {
                            UnityEngine.Debug.LogError("Invalid Key/Value pair in query! Cannot Extract Value. Parameter:" + keyValuePairs[i]);
                        }
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// A game link reads scheme://namespace/action?parameters; the namespace is the host.
        /// </summary>
        public static string ExtractNamespaceFromGameSpecificUri(System.Uri pUri) {
            return pUri.Host;
        }

        /// <summary>
        /// The path after the namespace, without its slashes.
        /// </summary>
        public static string ExtractQueryActionFromGameSpecificUri(System.Uri pUri, string pNamespace) {
            return pUri.AbsolutePath.Trim('/');
        }
    }
}
