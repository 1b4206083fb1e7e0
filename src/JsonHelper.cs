/*
 * Serializes dictionaries, lists, strings, numbers and booleans to compact JSON by recursive
 * string building, and parses JSON text with a recursive-descent reader. Parsing state lives in
 * two static fields, the source text and a cursor. DeserializeDict and DeserializeProductList
 * reset both before calling ReadObject or ReadProductArray, and every Read helper then advances
 * the shared cursor past what it consumes. Parsed objects become Dictionary<string, object> whose
 * values are string, long, double, bool, null, nested dictionaries or List<object>. ParseRawArray
 * and ObjToDict work on already parsed data and turn object maps into CloudProduct instances by
 * way of string maps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SmartLabelManager
{
    /// <summary>
    /// 极简 JSON 序列化/反序列化，无外部依赖
    /// </summary>
    internal static class JsonHelper
    {
        /// <summary>
        /// Cursor into _src shared by all Read helpers; only the two deserialize entry points set
        /// _src and reset this to 0, so the helpers must run after one of them.
        /// </summary>
        private static int _pos;
        private static string _src;

        /// <summary>
        /// 序列化为 JSON 字符串
        /// </summary>
        public static string Serialize(object obj)
        {
            return WriteValue(obj);
        }

        /// <summary>
        /// 反序列化为 Dictionary&lt;string, object&gt;
        /// </summary>
        public static Dictionary<string, object> DeserializeDict(string json)
        {
            _src = json;
            _pos = 0;
            SkipWs();
            // Empty or whitespace-only input and a root that is not an object return null instead
            // of throwing. Later syntax errors throw from Expect, ReadLiteral or number parsing,
            // and any text after the closing brace is ignored.
            if (_pos >= _src.Length || _src[_pos] != '{') return null;
            return ReadObject();
        }

        /// <summary>
        /// 反序列化 JSON 数组根为产品列表
        /// </summary>
        public static List<CloudProduct> DeserializeProductList(string json)
        {
            _src = json;
            _pos = 0;
            SkipWs();
            // Same contract as DeserializeDict, but the root must be an array.
            if (_pos >= _src.Length || _src[_pos] != '[') return null;
            return ReadProductArray();
        }

        /// <summary>
        /// 解析原始对象数组，每个对象转为 CloudProduct
        /// </summary>
        public static List<CloudProduct> ParseRawArray(object rawData)
        {
            var list = new List<CloudProduct>();
            if (rawData == null) return list;

            // An object[] is used as is, and any other IList, such as the List<object> the parser
            // builds, is copied into an array. Anything else yields an empty list.
            object[] arr = rawData as object[];
            if (arr == null)
            {
                var il = rawData as IList;
                if (il != null)
                {
                    arr = new object[il.Count];
                    il.CopyTo(arr, 0);
                }
            }

            if (arr == null) return list;
            foreach (var item in arr)
            {
                // Elements that are not Dictionary<string, object> are skipped rather than failing
                // the whole list.
                var dict = ObjToDict(item);
                if (dict != null)
                    list.Add(CloudProduct.FromStrDict(dict));
            }
            return list;
        }

        /// <summary>
        /// 将任意对象转为 Dictionary&lt;string, string&gt;
        /// </summary>
        public static Dictionary<string, string> ObjToDict(object obj)
        {
            // Null values become "", so FromStrDict never receives a null from this path.
            var d = obj as Dictionary<string, object>;
            if (d == null) return null;
            var result = new Dictionary<string, string>();
            foreach (var kv in d)
                result[kv.Key] = kv.Value != null ? kv.Value.ToString() : "";
            return result;
        }

        // ==================== 序列化 ====================

        private static string WriteValue(object value)
        {
            // Check order matters: null first, then scalars, then the specific dictionary and list
            // types before the general IList. Anything unmatched is written with ToString and no
            // quotes.
            if (value == null) return "null";
            if (value is string) return "\"" + EscapeJson((string)value) + "\"";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is int || value is long || value is double || value is float || value is decimal)
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (value is Dictionary<string, object>) return WriteDict((Dictionary<string, object>)value);
            if (value is List<object>) return WriteList((List<object>)value);
            if (value is Dictionary<string, string>) return WriteStringDict((Dictionary<string, string>)value);
            // Arrays and typed lists such as List<string> land here, and each element is written
            // recursively.
            var il = value as IList;
            if (il != null)
            {
                var items = new List<string>();
                foreach (var item in il)
                    items.Add(WriteValue(item));
                return "[" + string.Join(",", items) + "]";
            }
            return value.ToString();
        }

        /// <summary>
        /// Output has no whitespace; for example, a map of a to 1 and b to "x" becomes
        /// {"a":1,"b":"x"}.
        /// </summary>
        private static string WriteDict(Dictionary<string, object> dict)
        {
            var items = new List<string>();
            foreach (var kv in dict)
                items.Add("\"" + EscapeJson(kv.Key) + "\":" + WriteValue(kv.Value));
            return "{" + string.Join(",", items) + "}";
        }

        private static string WriteStringDict(Dictionary<string, string> dict)
        {
            var items = new List<string>();
            foreach (var kv in dict)
                items.Add("\"" + EscapeJson(kv.Key) + "\":\"" + EscapeJson(kv.Value ?? "") + "\"");
            return "{" + string.Join(",", items) + "}";
        }

        private static string WriteList(List<object> list)
        {
            var items = new List<string>();
            foreach (var item in list) items.Add(WriteValue(item));
            return "[" + string.Join(",", items) + "]";
        }

        private static string EscapeJson(string s)
        {
            // Backslashes must be escaped first. a"b becomes a\"b, whereas replacing backslashes
            // afterwards would double the inserted one into a\\"b and end the string early.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        // ==================== 反序列化 ====================

        private static Dictionary<string, object> ReadObject()
        {
            // A key must be a quoted string, because ReadString's Expect('"') throws otherwise.
            var dict = new Dictionary<string, object>();
            Expect('{');
            SkipWs();
            if (_pos < _src.Length && _src[_pos] == '}') { _pos++; return dict; }
            while (true)
            {
                SkipWs();
                string key = ReadString();
                SkipWs(); Expect(':'); SkipWs();
                object val = ReadValue();
                // A repeated key makes Dictionary.Add throw ArgumentException.
                dict.Add(key, val);
                SkipWs();
                // A comma continues with the next pair, and anything else ends the loop. A missing
                // closing brace then ends the object without an error.
                if (_pos < _src.Length && _src[_pos] == ',') { _pos++; continue; }
                break;
            }
            if (_pos < _src.Length && _src[_pos] == '}') _pos++;
            return dict;
        }

        /// <summary>
        /// Every element must be an object, since ReadObject throws otherwise. Each one is mapped
        /// through CloudProduct.FromJson, which turns nested values into their ToString text.
        /// </summary>
        private static List<CloudProduct> ReadProductArray()
        {
            var list = new List<CloudProduct>();
            Expect('[');
            SkipWs();
            if (_pos < _src.Length && _src[_pos] == ']') { _pos++; return list; }
            while (true)
            {
                SkipWs();
                var dict = ReadObject();
                if (dict != null) list.Add(CloudProduct.FromJson(dict));
                SkipWs();
                if (_pos < _src.Length && _src[_pos] == ',') { _pos++; continue; }
                break;
            }
            if (_pos < _src.Length && _src[_pos] == ']') _pos++;
            return list;
        }

        /// <summary>
        /// Used for arrays nested inside values. Elements may be any JSON value, and a trailing
        /// comma as in [1,] sends ']' to ReadNumber, whose empty text makes long.Parse throw.
        /// </summary>
        private static List<object> ReadSimpleArray()
        {
            var list = new List<object>();
            Expect('[');
            SkipWs();
            if (_pos < _src.Length && _src[_pos] == ']') { _pos++; return list; }
            while (true)
            {
                list.Add(ReadValue());
                SkipWs();
                if (_pos < _src.Length && _src[_pos] == ',') { _pos++; continue; }
                break;
            }
            if (_pos < _src.Length && _src[_pos] == ']') _pos++;
            return list;
        }

        /// <summary>
        /// Dispatches on the first non-whitespace character, and end of input yields null. Anything
        /// not recognised falls through to ReadNumber.
        /// </summary>
        private static object ReadValue()
        {
            SkipWs();
            if (_pos >= _src.Length) return null;
            char c = _src[_pos];
            if (c == '"') return ReadString();
            if (c == '{') return ReadObject();
            if (c == '[') return ReadSimpleArray();
            if (c == 't' || c == 'f') return ReadBool();
            if (c == 'n') { ReadLiteral("null"); return null; }
            return ReadNumber();
        }

        /// <summary>
        /// Stops at the first unescaped quote. An unterminated string returns whatever was
        /// collected up to the end of input.
        /// </summary>
        private static string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (_pos < _src.Length)
            {
                char c = _src[_pos++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && _pos < _src.Length)
                {
                    char e = _src[_pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (_pos + 4 <= _src.Length)
                            {
                                sb.Append((char)Convert.ToInt32(_src.Substring(_pos, 4), 16));
                                _pos += 4;
                            }
                            break;
                        // Any other escaped character, such as \x, is kept as the character
                        // itself.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static object ReadNumber()
        {
            // Scans a run of digits, '.', '-', '+', 'e' and 'E'. For example, -1.5e3 parses as
            // double -1500, while 42 has no '.' or exponent and parses as long 42.
            int start = _pos;
            while (_pos < _src.Length && (char.IsDigit(_src[_pos]) || _src[_pos] == '.' || _src[_pos] == '-' || _src[_pos] == '+' || _src[_pos] == 'e' || _src[_pos] == 'E'))
                _pos++;
            string s = _src.Substring(start, _pos - start);
            if (s.Contains(".") || s.Contains("e") || s.Contains("E"))
                return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            return long.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool ReadBool()
        {
            if (_src[_pos] == 't') { ReadLiteral("true"); return true; }
            else { ReadLiteral("false"); return false; }
        }

        /// <summary>
        /// Skips whitespace itself, so callers need not. The thrown message names the expected
        /// character and the one actually found, or EOF.
        /// </summary>
        private static void Expect(char c)
        {
            SkipWs();
            if (_pos < _src.Length && _src[_pos] == c) { _pos++; return; }
            string actual = _pos < _src.Length ? _src[_pos].ToString() : "EOF";
            throw new Exception("期待 '" + c + "' 但实际位置 '" + actual + "'");
        }

        /// <summary>
        /// Requires an exact match at the cursor; for example, "tru" at the end of input throws.
        /// </summary>
        private static void ReadLiteral(string lit)
        {
            int len = lit.Length;
            if (_pos + len <= _src.Length && _src.Substring(_pos, len) == lit)
            {
                _pos += len;
                return;
            }
            throw new Exception("期待 '" + lit + "'");
        }

        private static void SkipWs()
        {
            // Treats only space, tab, LF and CR as whitespace.
            while (_pos < _src.Length && (_src[_pos] == ' ' || _src[_pos] == '\t' || _src[_pos] == '\n' || _src[_pos] == '\r'))
                _pos++;
        }
    }
}
