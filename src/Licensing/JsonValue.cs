/*
 * Parses JSON text into an immutable tree of bools, doubles, strings, lists and ordinal-keyed
 * dictionaries, and offers lookups that fall back to Null instead of failing. TryParse builds a
 * Parser over the text, reads one value by recursive descent, then lets only whitespace follow it.
 * A fault anywhere in Parser is thrown as a FormatException that names the position, and TryParse
 * turns it into the error string. All of Parser's readers share one cursor: each starts on the
 * character that chose it and leaves the cursor just past what it consumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obsaria.Licensing
{
    /// <summary>
    /// An immutable JSON value, read from the licence service's answers and from certificates.
    ///
    /// <para>Lookups never fail: a missing member, a value of another kind or an index out of range
    /// gives a Null-kind value, whose As... methods return null or the given default. A struct, so an
    /// uninitialised value reads as Null too.</para>
    /// </summary>
    internal readonly struct JsonValue
    {
        /// <summary>The value a failed lookup gives.</summary>
        public static readonly JsonValue Null = default(JsonValue);

        /// <summary>
        /// A bool, a double, a string, a list of values or a dictionary of members, as
        /// <see cref="Kind"/> says; null for Null.
        /// </summary>
        private readonly object _value;

        /// <summary>
        /// Only Parser creates non-null values, and it always pairs the kind with a payload of the
        /// matching type, since AsNumber and AsBool unbox _value according to Kind.
        /// </summary>
        private JsonValue(JsonKind kind, object value)
        {
            Kind = kind;
            _value = value;
        }

        public JsonKind Kind { get; }

        /// <summary>The member of an object by its exact name.</summary>
        public JsonValue this[string name]
        {
            get
            {
                JsonValue member;
                // On anything but an object the cast yields null; a null name is rejected before
                // TryGetValue, which would throw on a null key.
                var members = _value as Dictionary<string, JsonValue>;
                return members != null && name != null && members.TryGetValue(name, out member) ? member : Null;
            }
        }

        /// <summary>The element of an array at a zero-based position.</summary>
        public JsonValue this[int index]
        {
            get
            {
                var items = _value as List<JsonValue>;
                // Negative or past-the-end positions give Null: with Count 2, index 2 is Null, not
                // an exception.
                return items != null && index >= 0 && index < items.Count ? items[index] : Null;
            }
        }

        /// <summary>The number of elements of an array; 0 for anything else.</summary>
        public int Count
        {
            get
            {
                var items = _value as List<JsonValue>;
                return items == null ? 0 : items.Count;
            }
        }

        public string AsString()
        {
            // No conversion takes place: a number such as 5 gives null, not "5".
            return _value as string;
        }

        public double AsNumber(double fallback)
        {
            // Kind is checked before unboxing, so a value of another kind returns the fallback
            // instead of throwing an InvalidCastException.
            return Kind == JsonKind.Number ? (double)_value : fallback;
        }

        public bool AsBool(bool fallback)
        {
            return Kind == JsonKind.Bool ? (bool)_value : fallback;
        }

        /// <summary>
        /// An ISO-8601 string such as <c>2025-03-01T00:00:00.000Z</c> as a UTC time; a time without a
        /// zone is taken as UTC. Null when the value is not such a string.
        /// </summary>
        public DateTime? AsUtcDateTime()
        {
            string text = AsString();
            DateTime parsed;
            // AssumeUniversal applies only when the text has no zone; AdjustToUniversal shifts an
            // offset to UTC, so 2025-03-01T02:00:00+02:00 becomes 00:00 UTC.
            if (string.IsNullOrEmpty(text) || !DateTime.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out parsed))
            {
                return null;
            }

            // The result's Kind is made Utc whatever TryParse left it as.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        /// <summary>
        /// Parses a whole JSON text. Returns false, with the reason and its position, when the text
        /// is not exactly one JSON value with optional whitespace around it.
        /// </summary>
        public static bool TryParse(string text, out JsonValue value, out string error)
        {
            value = Null;
            error = null;
            // A null text is refused here because Parser reads _text.Length.
            if (text == null)
            {
                error = "there is no text";
                return false;
            }

            var parser = new Parser(text);
            try
            {
                JsonValue parsed = parser.ReadValue();
                // Whitespace may trail the value, but nothing else: for "1 2" the number ends at
                // 1, whitespace is skipped to 2, and the error is "unexpected text after the value
                // at position 2".
                parser.SkipWhitespace();
                if (!parser.AtEnd)
                {
                    throw parser.Fail("unexpected text after the value");
                }

                value = parsed;
                return true;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// A recursive-descent reader over the text; every fault is thrown as a
        /// <see cref="FormatException"/> that names the position.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _text;
            /// <summary>
            /// Index of the next unread character; it equals the text's length once everything is
            /// consumed.
            /// </summary>
            private int _position;

            internal Parser(string text)
            {
                _text = text;
            }

            internal bool AtEnd
            {
                get { return _position >= _text.Length; }
            }

            internal FormatException Fail(string what)
            {
                // Gives, for example, "a value is missing at the end of the text" or "'}' is
                // missing at position 7".
                return new FormatException(AtEnd ? what + " at the end of the text" : what + " at position " + _position);
            }

            internal void SkipWhitespace()
            {
                // Only JSON's four whitespace characters are skipped; any other space character is
                // reported as unexpected.
                while (!AtEnd && (_text[_position] == ' ' || _text[_position] == '\t'
                                  || _text[_position] == '\n' || _text[_position] == '\r'))
                {
                    _position++;
                }
            }

            internal JsonValue ReadValue()
            {
                SkipWhitespace();
                if (AtEnd)
                {
                    throw Fail("a value is missing");
                }

                // The first character picks the reader without being consumed; each reader steps
                // over its own opening character.
                char c = _text[_position];
                switch (c)
                {
                    case '{':
                        return ReadObject();
                    case '[':
                        return ReadArray();
                    case '"':
                        return new JsonValue(JsonKind.String, ReadString());
                    case 't':
                        ReadWord("true");
                        return new JsonValue(JsonKind.Bool, true);
                    case 'f':
                        ReadWord("false");
                        return new JsonValue(JsonKind.Bool, false);
                    case 'n':
                        ReadWord("null");
                        // A JSON null is stored exactly like a failed lookup, so the two cannot be
                        // told apart.
                        return Null;
                    default:
                        // A value starting with '+' or '.' is not a number here and falls through
                        // to the unexpected-character error.
                        if (c == '-' || (c >= '0' && c <= '9'))
                        {
                            return new JsonValue(JsonKind.Number, ReadNumber());
                        }

                        throw Fail("unexpected character '" + c + "'");
                }
            }

            private JsonValue ReadObject()
            {
                // Ordinal comparison makes member names case-sensitive.
                var members = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
                _position++;
                SkipWhitespace();
                // The empty object is handled before the loop because the loop demands a name
                // after every comma, so a trailing comma as in {"a":1,} fails with "a member name
                // is missing".
                if (!AtEnd && _text[_position] == '}')
                {
                    _position++;
                    return new JsonValue(JsonKind.Object, members);
                }

                while (true)
                {
                    SkipWhitespace();
                    if (AtEnd || _text[_position] != '"')
                    {
                        throw Fail("a member name is missing");
                    }

                    string name = ReadString();
                    SkipWhitespace();
                    Expect(':');
                    // A repeated name keeps its last value.
                    members[name] = ReadValue();
                    SkipWhitespace();
                    // After a member only a comma or the closing brace is accepted.
                    if (!AtEnd && _text[_position] == ',')
                    {
                        _position++;
                        continue;
                    }

                    Expect('}');
                    return new JsonValue(JsonKind.Object, members);
                }
            }

            private JsonValue ReadArray()
            {
                var items = new List<JsonValue>();
                _position++;
                SkipWhitespace();
                // As with objects, the loop needs a value after every comma: for [1,] ReadValue
                // meets ']' and reports it as an unexpected character.
                if (!AtEnd && _text[_position] == ']')
                {
                    _position++;
                    return new JsonValue(JsonKind.Array, items);
                }

                while (true)
                {
                    items.Add(ReadValue());
                    SkipWhitespace();
                    if (!AtEnd && _text[_position] == ',')
                    {
                        _position++;
                        continue;
                    }

                    Expect(']');
                    return new JsonValue(JsonKind.Array, items);
                }
            }

            private string ReadString()
            {
                var sb = new StringBuilder();
                // Steps over the opening quote, which ReadValue or ReadObject saw but left
                // unconsumed.
                _position++;
                while (true)
                {
                    if (AtEnd)
                    {
                        throw Fail("a string is not closed");
                    }

                    char c = _text[_position++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }

                    if (c < ' ')
                    {
                        // The cursor is stepped back so the error names the control character's
                        // own position.
                        _position--;
                        throw Fail("a control character is not escaped");
                    }

                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }

                    if (AtEnd)
                    {
                        throw Fail("a string is not closed");
                    }

                    char escaped = _text[_position++];
                    switch (escaped)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            // The length check comes before Substring, so a short escape near the
                            // end gives this message instead of an ArgumentOutOfRangeException;
                            // four hex digits never exceed 0xFFFF, so the char cast below cannot
                            // overflow.
                            if (_position + 4 > _text.Length || !int.TryParse(
                                    _text.Substring(_position, 4),
                                    NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture,
                                    out code))
                            {
                                throw Fail("a \\u escape needs four hex digits");
                            }

                            // Surrogate pairs arrive as two escapes and are kept as two chars.
                            sb.Append((char)code);
                            // The digits were only inspected with Substring, so the cursor is
                            // moved past them here.
                            _position += 4;
                            break;
                        default:
                            // Stepped back so the error names the escape letter's position.
                            _position--;
                            throw Fail("unknown escape '\\" + escaped + "'");
                    }
                }
            }

            /// <summary>
            /// The JSON number grammar: an optional minus, an integer part without leading zeros,
            /// then an optional fraction and exponent.
            /// </summary>
            private double ReadNumber()
            {
                int start = _position;
                // ReadValue has already ensured a character is here, so indexing cannot run past
                // the end.
                if (_text[_position] == '-')
                {
                    _position++;
                }

                // A leading zero consumes only itself: for "012" the number is 0 and the remaining
                // "12" fails as unexpected text after the value at position 1.
                if (!AtEnd && _text[_position] == '0')
                {
                    _position++;
                }
                else if (SkipDigits() == 0)
                {
                    // A lone minus, as in "-", ends here.
                    throw Fail("a number has no digits");
                }

                if (!AtEnd && _text[_position] == '.')
                {
                    _position++;
                    if (SkipDigits() == 0)
                    {
                        throw Fail("a number has no digits after its point");
                    }
                }

                if (!AtEnd && (_text[_position] == 'e' || _text[_position] == 'E'))
                {
                    _position++;
                    if (!AtEnd && (_text[_position] == '+' || _text[_position] == '-'))
                    {
                        _position++;
                    }

                    if (SkipDigits() == 0)
                    {
                        throw Fail("a number has no digits in its exponent");
                    }
                }

                // The span was already checked against the grammar, so the invariant culture parse
                // only converts it: "-1.5e3" gives -1500.
                return double.Parse(
                    _text.Substring(start, _position - start),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture);
            }

            private int SkipDigits()
            {
                int start = _position;
                while (!AtEnd && _text[_position] >= '0' && _text[_position] <= '9')
                {
                    _position++;
                }

                // Returns how many digits were skipped; callers treat zero as missing digits.
                return _position - start;
            }

            private void ReadWord(string word)
            {
                // The comparison covers the whole word, so a cut-off "tru" at the end fails; text
                // after a full word, as in "truex", is left for the caller to reject.
                if (string.CompareOrdinal(_text, _position, word, 0, word.Length) != 0)
                {
                    // The reported character is the word's first letter, since the cursor has not
                    // moved.
                    throw Fail("unexpected character '" + _text[_position] + "'");
                }

                _position += word.Length;
            }

            private void Expect(char c)
            {
                // Consumes exactly one expected delimiter; at the end of the text the message says
                // so instead of indexing past it.
                if (AtEnd || _text[_position] != c)
                {
                    throw Fail("'" + c + "' is missing");
                }

                _position++;
            }
        }
    }
}
