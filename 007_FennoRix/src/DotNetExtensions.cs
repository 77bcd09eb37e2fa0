/*
 * Supplies string, stream and enum helpers as extension methods for use inside the assembly. The
 * whitespace check treats null and all-whitespace text alike, and the stream copy moves bytes from
 * one stream's current position to another through a fixed buffer. The enum parser tries three
 * routes in order: a member name (exact, or any case when asked), then a comma-joined list of
 * names OR'ed together for enums marked with FlagsAttribute, then a plain number parsed as the
 * enum's underlying integer type. The parser reports failure through its return value and throws
 * when the type argument is not an enum.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FennoRix
{
    internal static class DotNetExtensions
    {
        /// <summary>
        /// Separator between flag names in the enum parser; text containing it never reaches the
        /// numeric route.
        /// </summary>
        private const char FLAG_COMBINE_CHAR = ',';

        /// <summary>
        /// Because this is an extension method it can be called on a null reference; null, empty
        /// and whitespace-only text return true, e.g. "  " trims to empty.
        /// </summary>
        internal static bool IsNullOrWhiteSpace(this string value)
        {
            if (value == null)
                return true;

            return string.IsNullOrEmpty(value.Trim());
        }

        /// <summary>
        /// Copies from input's current position until Read returns 0, so an input of unknown length
        /// is fully drained; output is neither flushed nor rewound afterwards.
        /// </summary>
        internal static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int len;

            // Read may return fewer bytes than requested, so only len bytes of each chunk are
            // written; a return of 0 marks the end of input.
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        internal static bool TryParseEnum<TEnum>(this string value, bool ignoreCase, out TEnum result)
                                                                               where TEnum: struct
        {
            char[] aDelimiter = { FLAG_COMBINE_CHAR };

            // Null or empty text fails before the enum type check, so an empty string returns
            // false even when the type argument is not an enum.
            if (String.IsNullOrEmpty(value))
            {
                result = default(TEnum);
                return false;
            }

            Type enumType = typeof(TEnum);

            if (!enumType.IsEnum)
                throw new ArgumentException(String.Format("Type '{0}' is not an enum",
                                                          enumType.FullName));

            result = default(TEnum);

            // IsDefined matches names exactly, so only an exact-case name (or any-case name when
            // ignoreCase is set) or a defined numeric string takes this early path; other text
            // falls through to the flag and numeric parsing below.
            if (Enum.IsDefined(enumType, value) ||
                (ignoreCase && Array.Exists(Enum.GetNames(enumType),
                    n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase))))
            {
                result = (TEnum)Enum.Parse(enumType, value, ignoreCase);
                return true;
            }

            Array arrEnumValues = Enum.GetValues(enumType);

            // An enum with no members has no value to read the underlying type from, so it fails
            // here with result left at default.
            if (arrEnumValues.Length == 0)
                return false;

            // The boxed value's type is the enum itself, and GetTypeCode of an enum type gives the
            // code of its underlying integer type, which picks the branches below.
            TypeCode underlyingTypeCode = Type.GetTypeCode(arrEnumValues.GetValue(0).GetType());

            if (value.IndexOf(FLAG_COMBINE_CHAR) != -1)
            {
                // Comma lists are accepted only for enums marked with FlagsAttribute; otherwise
                // the text fails without any numeric parse being tried.
                if (!Attribute.IsDefined(enumType, typeof(FlagsAttribute)))
                    return false;

                Dictionary<string, object> dictEnumerates = new Dictionary<string,
                                                                           object>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

                var arrEnumNames = Enum.GetNames(enumType);

                // Names and values come back in the same order, so index i pairs each name with
                // its value; names equal under the comparer keep the first one.
                for (int i = 0; i < arrEnumNames.Length; i++)
                    if (!dictEnumerates.ContainsKey(arrEnumNames[i]))
                        dictEnumerates.Add(arrEnumNames[i], arrEnumValues.GetValue(i));

                // Bits of each listed member are OR'ed in here; e.g. with Read = 1 and Write = 2,
                // "Read, Write" gives 1 | 2 = 3.
                ulong flag = 0;

                foreach (var strCheckValue in value.Split(aDelimiter))
                {
                    var strFormattedValue = strCheckValue.Trim();

                    // The lookup follows ignoreCase and only trims spaces, so an empty segment such
                    // as in "A,,B" or an unmatched name makes the whole parse fail.
                    if (dictEnumerates.ContainsKey(strFormattedValue) == false)
                        return false;

                    object objEnum = dictEnumerates[strFormattedValue];

                    ulong ulongEnum;

                    // Unboxing a boxed enum to its underlying type is allowed, and signed values
                    // pass through the unsigned type of the same width so negative members do not
                    // fill the upper bits: an sbyte member of -1 becomes 255, not
                    // 0xFFFFFFFFFFFFFFFF.
                    switch (underlyingTypeCode)
                    {
                        case TypeCode.Byte: { ulongEnum = (byte)objEnum; break; }
                        case TypeCode.SByte: { ulongEnum = (byte)(sbyte)objEnum; break; }
                        case TypeCode.Int16: { ulongEnum = (ushort)(short)objEnum; break; }
                        case TypeCode.Int32: { ulongEnum = (uint)(int)objEnum; break; }
                        case TypeCode.Int64: { ulongEnum = (ulong)(long)objEnum; break; }
                        case TypeCode.UInt16: { ulongEnum = (ushort)objEnum; break; }
                        case TypeCode.UInt32: { ulongEnum = (uint)objEnum; break; }
                        case TypeCode.UInt64: { ulongEnum = (ulong)objEnum; break; }
                        default: { return false; }
                    }

                    flag = flag | ulongEnum;
                }

                // Converts the combined bits back to TEnum; the result need not equal any single
                // defined member.
                result = (TEnum)Enum.ToObject(enumType, flag);
            }
            else
            {
                // Text that is neither a matched name nor a comma list is read as a number of the
                // underlying type, so "7" succeeds even when no member equals 7. A name in the
                // wrong case with ignoreCase off fails here, as does an out-of-range number such
                // as "300" for a byte enum.
                switch (underlyingTypeCode)
                {
                    case TypeCode.SByte:
                        {
                            sbyte valueSByte;

                            if (!sbyte.TryParse(value, out valueSByte))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueSByte);
                            break;
                        }
                    case TypeCode.Byte:
                        {
                            byte valueByte;

                            if (!byte.TryParse(value, out valueByte))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueByte);
                            break;
                        }
                    case TypeCode.Int16:
                        {
                            short valueShort;

                            if (!short.TryParse(value, out valueShort))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueShort);
                            break;
                        }
                    case TypeCode.UInt16:
                        {
                            ushort valueUShort;

                            if (!ushort.TryParse(value, out valueUShort))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueUShort);
                            break;
                        }
                    case TypeCode.Int32:
                        {
                            int valueInt;

                            if (!int.TryParse(value, out valueInt))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueInt);
                            break;
                        }
                    case TypeCode.UInt32:
                        {
                            uint valueUInt;

                            if (!uint.TryParse(value, out valueUInt))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueUInt);
                            break;
                        }
                    case TypeCode.Int64:
                        {
                            long valueLong;

                            if (!long.TryParse(value, out valueLong))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueLong);
                            break;
                        }
                    case TypeCode.UInt64:
                        {
                            ulong valueULong;

                            if (!ulong.TryParse(value, out valueULong))
                                return false;

                            result = (TEnum)Enum.ToObject(enumType, valueULong);
                            break;
                        }
                    // Any other underlying type code is not handled, so the parse fails.
                    default:
                        {
                            return false;
                        }
                }
            }

            // Both the flag route and the numeric route reach this point only after result has
            // been set.
            return true;
        }
    }
}
