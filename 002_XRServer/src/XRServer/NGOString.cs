/*
 * Wraps a string so it can be held in a NetworkVariable and passed in RPCs as a reference type
 * that serializes itself. Null is turned into the empty string when the value is constructed and
 * again on writing and reading, so ToString returns "" rather than null. The extension methods
 * convert between arrays of NGOString and plain strings.
 */
using System;
using Unity.Netcode;

    namespace XRServer
    {
        public class NGOString : INetworkSerializable, IEquatable<NGOString>
        {
            private string _text;

            public NGOString()
            {
                this._text = string.Empty;
            }
            
            public NGOString(string textValue)
            {
                if (textValue == null)
                {
                    textValue = string.Empty;
                }
                this._text = textValue;
            }

            /// <summary>
            /// False for both null and empty text; CADModelNetworkBehaviour uses it to decide
            /// whether a model id is set.
            /// </summary>
            public bool hasText => !string.IsNullOrEmpty(_text);
            
            public void NetworkSerialize<T>(BufferSerializer<T> buffer) where T : IReaderWriter
            {
                if (buffer.IsWriter)
                {
                    if (_text == null)
                    {
                        _text = string.Empty;
                    }
                    buffer.GetFastBufferWriter().WriteValueSafe(_text);
                }
                else
                {
                    // Fills _text straight from the stream; the null check after it keeps the
                    // non-null rule.
                    buffer.GetFastBufferReader().ReadValueSafe(out _text);
                    if (_text == null)
                    {
                        _text = string.Empty;
                    }
                }
            }
            
            public override string ToString()
            {
                return this._text;
            }

            /// <summary>
            /// Ordinal, case-sensitive comparison of the wrapped text; a null argument is never
            /// equal.
            /// </summary>
            public bool Equals(NGOString other)
            {
                if (other is null)
                {
                    return false;
                }

                if (_text != null)
                {
                    return _text.Equals(other._text);
                }

                if (other._text != null)
                {
                    return false;
                }

                return true;
            }
        }

        public static class NGOStringExtensions
        {
            /// <summary>
            /// Returns an empty array for null or empty input; entries without text become "", and
            /// order is kept because each index maps to the same index.
            /// </summary>
            public static string[] ToArray(this NGOString[] ngoStrings)
            {
                if (ngoStrings == null || ngoStrings.Length == 0)
                {
                    return Array.Empty<string>();
                }

                var strings = new string[ngoStrings.Length];
                
                for (var i = ngoStrings.Length - 1; i >= 0; i--)
                {
                    strings[i] = ngoStrings[i].hasText ? ngoStrings[i].ToString() : string.Empty;
                }

                return strings;
            }
            
            /// <summary>
            /// Each string becomes a new NGOString, with null entries becoming empty ones; for
            /// example, {"a", null} gives NGOStrings holding "a" and "".
            /// </summary>
            public static NGOString[] ToNGOArray(this string[] strings)
            {
                if (strings == null || strings.Length == 0)
                {
                    return Array.Empty<NGOString>();
                }

                var ngoStrings = new NGOString[strings.Length];
                
                for (var i = strings.Length - 1; i >= 0; i--)
                {
                    ngoStrings[i] = new NGOString(strings[i]);
                }

                return ngoStrings;
            }
        }
    }
