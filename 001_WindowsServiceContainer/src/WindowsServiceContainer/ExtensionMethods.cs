/*
 * Converts objects to and from bytes, strings and XML, parses strings leniently, and tests, trims
 * and rewrites strings. Converters and parsers return a fallback on unusable input (null, empty,
 * 0, MinValue) rather than throwing, unless a case below says otherwise. Pairs are meant to be
 * used together: GetBytes with GetObject for marshalled structs, and ToXML(bool) with ToObject for
 * XmlSerializer round trips. The case-insensitive Replace overload taking a bool is also used by
 * Registry32 to strip hive prefixes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace SharedExtensions
{
    public static class ExtensionMethods
    {      
        /// <summary>
        /// Picks a conversion by runtime type, testing the types in the order written. Null gives
        /// null. Any type not matched earlier is marshalled through unmanaged memory, so it must be
        /// a struct or layout class that Marshal.SizeOf accepts.
        /// </summary>
        public static byte[] GetBytes(this object Object)
        {
            if (Object == null)
                return null;

            if (Object is System.Drawing.Bitmap)
            {
                System.Drawing.Bitmap map = (System.Drawing.Bitmap)Object;

                MemoryStream stream = new MemoryStream();
                // In-memory bitmaps report MemoryBmp, which has no encoder, so they are written as
                // PNG. Loaded images keep their original format.
                map.Save(stream, map.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : map.RawFormat);

                return stream.ToArray();
            }
            
            if (Object is System.Drawing.Icon)
            {
                System.Drawing.Icon icon = (System.Drawing.Icon)Object;

                MemoryStream stream = new MemoryStream();
                icon.Save(stream);

                return stream.ToArray();
            }
            
            if (Object is System.IO.Compression.ZipArchiveEntry)
            {
                ZipArchiveEntry Entry = (ZipArchiveEntry)Object;

                MemoryStream stream = new MemoryStream();
                // Yields the decompressed contents of the archive entry.
                Entry.Open().CopyTo(stream);
                
                return stream.ToArray();
            }

            // The same array instance is returned, not a copy.
            if (Object is byte[])
            {
                return (byte[])Object;
            }
         
            // Copies the raw UTF-16 code units, two bytes per char, in machine byte order. For
            // example, "AB" gives 4 bytes on a little-endian machine.
            if (Object is string)
            {
                string Value = Object.ToString();
                byte[] bytes = new byte[Value.Length * sizeof(char)];

                System.Buffer.BlockCopy(Value.ToCharArray(), 0, bytes, 0, bytes.Length);

                return bytes;
            }

            // Marshals the value into a temporary unmanaged buffer of its marshalled size, copies
            // that buffer into a managed array, then frees it.
            int size = Marshal.SizeOf(Object);
            IntPtr Buffer = Marshal.AllocHGlobal(size);
            
            Marshal.StructureToPtr(Object, Buffer, false);
            byte[] arr = new byte[size];
            
            Marshal.Copy(Buffer, arr, 0, size);
            Marshal.FreeHGlobal(Buffer);

            return arr;
        }

        /// <summary>
        /// Reads streams and byte arrays as text, detecting the encoding from a byte order mark and
        /// otherwise using StreamReader's UTF-8 default. Null and any other type give an empty
        /// string.
        /// </summary>
        public static string GetString(this object Object)
        {
            if (Object == null)
                return String.Empty;

            if (Object is Stream)
                return new StreamReader((Stream)Object, true).ReadToEnd();
            
            if (Object is byte[])
                return new StreamReader(new MemoryStream((byte[])Object), true).ReadToEnd();

            return String.Empty;
        }

        /// <summary>
        /// Serializes with XmlSerializer for the runtime type and decodes the buffer as UTF-8.
        /// </summary>
        public static string ToXML(this object Object)
        {
            XmlSerializer serializer = new XmlSerializer(Object.GetType());
            MemoryStream memoryStream = new MemoryStream();

            serializer.Serialize(memoryStream, Object);

            return new UTF8Encoding().GetString(memoryStream.ToArray());
        }

        /// <summary>
        /// Returns the serialized bytes without decoding them. ToObject(byte[], Type) reads this
        /// form back.
        /// </summary>
        public static byte[] ToXML(this object Object, bool ReturnBytes)
        {
            XmlSerializer serializer = new XmlSerializer(Object.GetType());
            MemoryStream memoryStream = new MemoryStream();

            serializer.Serialize(memoryStream, Object);

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Writes the schema inline so the column types travel with the data. DataTable.WriteXml
        /// needs the table to have a TableName.
        /// </summary>
        public static string ToXML(this DataTable Object)
        {
            StringWriter Writer = new StringWriter();
            Object.WriteXml(Writer, XmlWriteMode.WriteSchema);

            return Writer.ToString();
        }
        
        /// <summary>
        /// Reverses the struct branch of GetBytes. Input shorter than the marshalled size of the
        /// type gives null. Bytes past that size are ignored.
        /// </summary>
        public static object GetObject(this byte[] Bytes, Type Type)
        {
            int Size = Marshal.SizeOf(Type);

            if (Size > Bytes.Length)
                return null;

            IntPtr Buffer = Marshal.AllocHGlobal(Size);
            Marshal.Copy(Bytes, 0, Buffer, Size);

            object Value = Marshal.PtrToStructure(Buffer, Type);
            Marshal.FreeHGlobal(Buffer);

            return Value;
        }

        /// <summary>
        /// Deserializes from the stream's current position.
        /// </summary>
        public static object ToObject(this Stream Stream, Type Type)
        {
            XmlSerializer serializer = new XmlSerializer(Type);

            return serializer.Deserialize(Stream);
        }

        public static object ToObject(this byte[] Bytes, Type Type)
        {
            XmlSerializer serializer = new XmlSerializer(Type);
            MemoryStream memoryStream = new MemoryStream(Bytes);

            return serializer.Deserialize(memoryStream);
        }

        /// <summary>
        /// Null, empty and unparseable input give 0. Parsing uses the current culture.
        /// </summary>
        public static int ToInt32(this string value)
        {
            return (int.TryParse(value, out int num)) ? num : 0;
        }

        /// <summary>
        /// Null, empty and unparseable input give 0. The decimal separator follows the current
        /// culture.
        /// </summary>
        public static double ToDouble(this string value)
        {
            return (double.TryParse(value, out double num)) ? num : 0;
        }

        /// <summary>
        /// "true" and "false" are matched in any case. Beyond those, only "1" is true, so "yes" or
        /// "0" give false.
        /// </summary>
        public static bool ToBoolean(this string value)
        {
            return (bool.TryParse(value, out bool boolean)) ? boolean : (value == "1");
        }

        /// <summary>
        /// Dotted formats are read day first and slash or dash formats month first. For example,
        /// "3.4.21" is 3 April but "3/4/21" is March 4. Anything else gives DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(this string value)
        {
            string[] formats = { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy", "MM/dd/yyyy", "M/d/yyyy", "MM/dd/yy", "M/d/yy", "MM-dd-yyyy", "M-d-yyyy", "MM-dd-yy", "M-d-yy" };

            if (DateTime.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsedDate))
                return parsedDate;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Not an extension method. The header row holds the column names. Every name and value is
        /// HTML-encoded.
        /// </summary>
        public static string ToHtmlTable(DataTable Table)
        {
            string Html = "<table class=\"List\">";
            Html += "<tr class=\"List\">";
            
            for (int col = 0; col < Table.Columns.Count; col++)
                Html += "<td>" + System.Net.WebUtility.HtmlEncode(Table.Columns[col].ColumnName) + "</td>";

            Html += "</tr>";

            for (int row = 0; row < Table.Rows.Count; row++)
            {
                Html += "<tr class=\"List\">";

                // Null cells and DBNull both render as empty cells.
                for (int col = 0; col < Table.Columns.Count; col++)
                    Html += "<td>" + System.Net.WebUtility.HtmlEncode(Table.Rows[row][col]?.ToString()) + "</td>";

                Html += "</tr>";
            }

            Html += "</table>";

            return Html;
        }
               
        /// <summary>
        /// Turns whitespace and colons into hyphens, drops brackets and parentheses, lowercases,
        /// and trims outer hyphens. For example, "Job [Daily]: Run" becomes "job-daily--run".
        /// </summary>
        public static string ToClassName(this string value)
        {
            string FileName = Regex.Replace(value, @"[\s]|:", "-", RegexOptions.IgnoreCase);
            FileName = Regex.Replace(FileName, @"\[|\]|\(|\)", string.Empty, RegexOptions.IgnoreCase);

            return FileName.ToLower().Trim('-');
        }
        
        /// <summary>
        /// Climbs parents until the next one is invariant, so de-CH gives de. The invariant culture
        /// is its own parent, so passing it returns it unchanged.
        /// </summary>
        public static CultureInfo ToTopCulture(this CultureInfo CultureInfo)
        {
            CultureInfo culture = CultureInfo;

            while (!Equals(culture.Parent, CultureInfo.InvariantCulture))
                culture = culture.Parent;

            return culture;
        }
        
        /// <summary>
        /// An empty or null search value gives false, unlike string.Contains, which matches an
        /// empty string.
        /// </summary>
        public static bool Contains(this string value, string arg, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            if (string.IsNullOrEmpty(arg))
                return false;

            return (value.IndexOf(arg, comparisonType) != -1);
        }

        public static long ToPositive(this long value)
        {
            return (value < 0) ? 0 : value;
        }

        /// <summary>
        /// Treats "0" and the literal marker "*empty*" the same as null or "".
        /// </summary>
        public static bool IsZeroOrEmpty(this string value)
        {
            return (value == "0" || value == "*empty*" || string.IsNullOrEmpty(value));
        }
 
        /// <summary>
        /// Compares ordinally, ignoring case.
        /// </summary>
        public static bool IsOneOf(this string value, params string[] args)
        {
            return args.Contains(value, StringComparer.OrdinalIgnoreCase);
        }
 
        public static bool IsOneOf(this string value, StringComparer StringComparer, params string[] args)
        {
            return args.Contains(value, StringComparer);
        }

        public static bool StartsWithOneOf(this string value, StringComparison StringComparison, params string[] args)
        {
            return args.Any(entry => value.StartsWith(entry, StringComparison));
        }
 
        /// <summary>
        /// Uses default equality, so boxed numbers match by value only when their types also match.
        /// </summary>
        public static bool IsOneOf(this object value, params object[] args)
        {
            return args.Contains(value);
        }
        
        /// <summary>
        /// With include, both bounds match: 5 between 1 and 5 is true. Without include, the same
        /// call is false.
        /// </summary>
        public static bool IsBetween<T>(this T value, T lower, T upper, bool include) where T : IComparable
        {
            if (include)
                return value.CompareTo(lower) >= 0 && value.CompareTo(upper) <= 0;

            return value.CompareTo(lower) > 0 && value.CompareTo(upper) < 0;
        }

        public static bool ContainsOneOf(this string value, params string[] args)
        {
            return args.Any(arg => value.IndexOf(arg, 0, StringComparison.OrdinalIgnoreCase) != -1);
        }
       
        /// <summary>
        /// Each argument is cast to T, so an argument of another type throws InvalidCastException.
        /// </summary>
        public static bool ContainsOneOf<T>(this List<T> value, params object[] args)
        {
            return args.Cast<T>().Any(value.Contains);
        }

        public static bool ContainsOneOf(this List<string> value, params string[] args)
        {
            return args.Any(value.Contains);
        }

        public static bool ContainsOneOf(this List<int> value, params int[] args)
        {
            return args.Any(value.Contains);
        }
        
        /// <summary>
        /// Strings no longer than length are returned unchanged.
        /// </summary>
        public static string Ellipsis(this string value, int length, bool fix = false)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Length <= length)
                return value;

            // Without fix, the cut moves to the first space at or after length, so words stay
            // whole. For example, "hello world foo" at 7 gives "hello world...". If no space
            // follows, the whole string is returned. With fix, the same call gives "hello w...".
            int pos = fix ? length : value.IndexOf(" ", length, StringComparison.Ordinal);

            if (pos >= 0)
                return value.Substring(0, pos) + "...";

            return value;
        }
              
        /// <summary>
        /// Uses the first 8 key bytes as both the DES key and the IV and returns Base64. Keys
        /// shorter than 8 bytes throw.
        /// </summary>
        public static string EncryptDES(this string value, byte[] publicKey)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (publicKey.Length < 8)
                throw new ArgumentException("Public key is too short");

            var key = new byte[8];
            Array.Copy(publicKey, key, 8);

            System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
            System.Security.Cryptography.ICryptoTransform encryptor = des.CreateEncryptor(key, key);

            return Convert.ToBase64String(encryptor.TransformFinalBlock(Encoding.UTF8.GetBytes(value), 0, Encoding.UTF8.GetBytes(value).Length));
        }

        /// <summary>
        /// Needs the same first 8 key bytes used by EncryptDES. Input that is not Base64 throws
        /// FormatException.
        /// </summary>
        public static string DecryptDES(this string value, byte[] publicKey)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (publicKey.Length < 8)
                throw new ArgumentException("Public key is too short");

            var key = new byte[8];
            Array.Copy(publicKey, key, 8);

            System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
            System.Security.Cryptography.ICryptoTransform decryptor = des.CreateDecryptor(key, key);

            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(Convert.FromBase64String(value), 0, Convert.FromBase64String(value).Length));
        }

        public static bool IsMailAddress(this string value)
        {
            return Regex.IsMatch(value, @"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Not anchored: only an http, https or ftp scheme followed by a host is required, anywhere
        /// in the string.
        /// </summary>
        public static bool IsURL(this string value)
        {
            return Regex.IsMatch(value, @"(?:https?|ftp)://[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)*", RegexOptions.IgnoreCase);
        }

        public static bool IsTrigger(this string value)
        {
            return value.StartsWith("trigger:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips whitespace, parentheses, slashes, dots and hyphens first. For example, "+49 (30)
        /// 123-45" becomes "+493012345".
        /// </summary>
        public static bool IsPhoneNumber(this string PhoneNumber)
        {
            PhoneNumber = Regex.Replace(PhoneNumber, @"[\s()/.-]", string.Empty);

            // Skips the plus and the first digit before parsing. The rest must fit in a long.
            if (PhoneNumber.StartsWith("+") && PhoneNumber.Length > 2 && long.TryParse(PhoneNumber.Substring(2), out _))
                return true;

            // Domestic form: a leading zero and more than two characters, and the whole string
            // must parse as a long.
            if (PhoneNumber.StartsWith("0") && PhoneNumber.Length > 2 && long.TryParse(PhoneNumber, out _))
                return true;

            return false;
        }

        /// <summary>
        /// Only integers in the range of long count, so "1.5" is false.
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            if (long.TryParse(value, out _))
                return true;

            return false;
        }

        public static bool IsGUID(this string value)
        {
            if (Guid.TryParse(value, out _))
                return true;

            return false;
        }

        /// <summary>
        /// Any exception, including the one thrown for null, gives false.
        /// </summary>
        public static bool IsBase64(this string value)
        {
            try
            {
                Convert.FromBase64String(value);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Combines the invalid file-name and path characters into one escaped character class and
        /// deletes every match.
        /// </summary>
        public static string RemoveIllegalCharacters(this string value)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            Regex illegalInFileName = new Regex("[" + Regex.Escape(invalidChars) + "]");

            return illegalInFileName.Replace(value, "");
        }

        /// <summary>
        /// Shortens each drive-letter path in the exception text to its last segment. For example,
        /// "C:\build\App\Foo.cs" becomes "Foo.cs".
        /// </summary>
        public static string RemoveExceptionPath(this Exception value)
        {
            string Exception = value.ToString();
            // The character class excludes colons, so text after a file name such as ":line" stays
            // outside the match.
            Regex Regex = new Regex(@"\b[a-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*", RegexOptions.IgnoreCase);
            MatchCollection matches = Regex.Matches(Exception);

            foreach (Match match in matches)
                Exception = Exception.Replace(match.Value, match.Value.Substring(match.Value.LastIndexOf('\\') + 1));

            return Exception;
        }

        /// <summary>
        /// Not an extension method. Values pair with parameters by position, giving text such as
        /// "id:5 name:x". Fewer values than parameters throws IndexOutOfRangeException.
        /// </summary>
        public static string GetParameterInfo(System.Reflection.MethodBase method, params object[] values)
        {
            System.Reflection.ParameterInfo[] parameterInfo = method.GetParameters();
            string info = "";
            
            for (int i = 0; i < parameterInfo.Length; i++)
            {
                info += $"{parameterInfo[i].Name}:{values[i]} ";
            }

            return info.Trim();
        }

        /// <summary>
        /// Reinterprets text whose chars are the Latin-1 bytes of UTF-8 data. For example, "Ã¤"
        /// becomes "ä". EncodeISO8859 reverses it.
        /// </summary>
        public static string DecodeISO8859(this string value)
        {
            return Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(value));
        }

        public static string EncodeISO8859(this string value)
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(Encoding.UTF8.GetBytes(value));
        }

        public static string EncodeISO8859AsBase64(this string value)
        {
            return Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(value));
        }
        
        /// <summary>
        /// Replaces matches left to right without overlap. For example, "aXbxc" with "x"→"-" under
        /// OrdinalIgnoreCase gives "a-b-c". A null or empty source or old value returns the source
        /// as is.
        /// </summary>
        public static string Replace(this string source, string oldValue, string newValue, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            if (string.IsNullOrEmpty(oldValue))
                return source;

            StringBuilder sb = new StringBuilder(source.Length);
            int previousIndex = 0;

            while (true)
            {
                int index = source.IndexOf(oldValue, previousIndex, comparisonType);
                
                if (index < 0)
                {
                    break;
                }

                sb.Append(source, previousIndex, index - previousIndex);
                sb.Append(newValue);
                // Searching resumes after the replaced text, so replacement output is never
                // searched again.
                previousIndex = index + oldValue.Length;
            }

            sb.Append(source, previousIndex, source.Length - previousIndex);

            return sb.ToString();
        }

        /// <summary>
        /// Finds matches in upper-cased copies but copies characters from the original source, so
        /// unmatched text keeps its case.
        /// </summary>
        public static string Replace(this string source, string oldValue, string newValue, bool ignoreCase)
        {
            if (!ignoreCase)
                return source.Replace(oldValue, newValue);

            int prevPos = 0;
            int pos;
            int i = 0;

            pos = prevPos;

            int count = 0;
            string upperString = source.ToUpper();
            string upperPattern = oldValue.ToUpper();

            // The buffer grows by the replacement size difference times the most matches that
            // could fit.
            int inc = (source.Length / oldValue.Length) *
                      (newValue.Length - oldValue.Length);
            char[] chars = new char[source.Length + Math.Max(0, inc)];

            while ((pos = upperString.IndexOf(upperPattern, prevPos, StringComparison.Ordinal)) != -1)
            {
                for (i = prevPos; i < pos; ++i)
                    chars[count++] = source[i];

                for (i = 0; i < newValue.Length; ++i)
                    chars[count++] = newValue[i];

                prevPos = pos + oldValue.Length;
            }

            // When nothing matched, the source instance itself is returned.
            if (prevPos == 0)
                return source;

            for (i = prevPos; i < source.Length; ++i)
                chars[count++] = source[i];

            return new string(chars, 0, count);
        }

        /// <summary>
        /// Null stays null. Negative lengths give "". Lengths past the end give the whole string.
        /// </summary>
        public static string Left(this string value, int length)
        {
            return value?.Substring(0, Math.Min(Math.Max(0, length), value.Length));
        }

        /// <summary>
        /// Clamped the same way as Left. For example, Right("abcdef", 2) gives "ef".
        /// </summary>
        public static string Right(this string value, int length)
        {
            return value?.Substring(value.Length - Math.Min(Math.Max(0, length), value.Length), Math.Min(Math.Max(0, length), value.Length));
        }

        /// <summary>
        /// Removes the prefix repeatedly. For example, "abab-x" trimmed of "ab" gives "-x".
        /// </summary>
        public static string TrimStart(this string target, string trimString, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(trimString))
                return target;

            string result = target;

            while (result.StartsWith(trimString, comparisonType))
            {
                result = result.Substring(trimString.Length);
            }

            return result;
        }

        public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Keys already in target keep their existing values. Source values for those keys are
            // dropped.
            foreach (var pair in source)
                if (!target.ContainsKey(pair.Key))
                    target.Add(pair.Key, pair.Value);
        }
    }
}
