// Stand-in for the outside Lua serializer library: reads a Lua table constructor, as the game writes its
// saved variables, and maps it onto a .NET type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lua
{
    public class LuaSerializer
    {
        private string _text;
        private int _pos;

        /// <summary>
        /// Reads one table from the text and maps it onto T: members by name or LuaMember name,
        /// dictionaries take every key, lists and arrays the numeric keys in order. Keys without a
        /// member are skipped.
        /// </summary>
        public T Deserialize<T>(string text)
        {
            _text = text;
            _pos = 0;
            SkipSpace();
            if (Peek() != '{')
                throw new FormatException("The text is not a Lua table.");
            return (T)Map(ReadValue(), typeof(T));
        }

        #region Reading
        private char Peek(int offset = 0)
        {
            return _pos + offset < _text.Length ? _text[_pos + offset] : '\0';
        }

        private FormatException Error(string what)
        {
            return new FormatException(string.Format("{0} at position {1}.", what, _pos));
        }

        private void Expect(char c)
        {
            SkipSpace();
            if (Peek() != c)
                throw Error("'" + c + "' expected");
            _pos++;
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length) {
                if (char.IsWhiteSpace(_text[_pos])) {
                    _pos++;
                }
                else if (Peek() == '-' && Peek(1) == '-') {
                    _pos += 2;
                    int level = LongBracketLevel();
                    if (level >= 0)
                        ReadLongString(level);
                    else
                        while (_pos < _text.Length && _text[_pos] != '\n') _pos++;
                }
                else {
                    return;
                }
            }
        }

        private object ReadValue()
        {
            SkipSpace();
            char c = Peek();
            if (c == '{')
                return ReadTable();
            if (c == '"' || c == '\'')
                return ReadQuotedString();
            int level = LongBracketLevel();
            if (level >= 0)
                return ReadLongString(level);
            if (c == '-' || c == '.' || char.IsDigit(c))
                return ReadNumber();
            string word = ReadName();
            switch (word) {
                case "true":
                    return true;
                case "false":
                    return false;
                case "nil":
                    return null;
                default:
                    throw Error("Value expected");
            }
        }

        private Dictionary<object, object> ReadTable()
        {
            var table = new Dictionary<object, object>();
            long nextIndex = 1;
            Expect('{');
            while (true) {
                SkipSpace();
                if (Peek() == '}') {
                    _pos++;
                    return table;
                }

                object key;
                if (Peek() == '[' && LongBracketLevel() < 0) {
                    _pos++;
                    key = ReadValue();
                    Expect(']');
                    Expect('=');
                }
                else if (IsNameStart(Peek()) && IsKeyAssignment()) {
                    key = ReadName();
                    Expect('=');
                }
                else {
                    key = nextIndex++;
                }

                object value = ReadValue();
                if (key == null)
                    throw Error("Table key is nil");
                if (key is double d && d == Math.Floor(d))
                    key = (long)d;
                if (value != null)
                    table[key] = value;

                SkipSpace();
                if (Peek() == ',' || Peek() == ';')
                    _pos++;
                else if (Peek() != '}')
                    throw Error("',' or '}' expected");
            }
        }

        private bool IsKeyAssignment()
        {
            int start = _pos;
            ReadName();
            SkipSpace();
            bool result = Peek() == '=' && Peek(1) != '=';
            _pos = start;
            return result;
        }

        private static bool IsNameStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private string ReadName()
        {
            int start = _pos;
            while (_pos < _text.Length && (IsNameStart(_text[_pos]) || char.IsDigit(_text[_pos]))) _pos++;
            if (start == _pos)
                throw Error("Name expected");
            return _text.Substring(start, _pos - start);
        }

        private object ReadNumber()
        {
            string sign = string.Empty;
            if (Peek() == '-') {
                sign = "-";
                _pos++;
            }
            int digitsStart = _pos;
            if (Peek() == '0' && (Peek(1) == 'x' || Peek(1) == 'X')) {
                _pos += 2;
                while (Uri.IsHexDigit(Peek())) _pos++;
                long hex = long.Parse(_text.Substring(digitsStart + 2, _pos - digitsStart - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return sign == "-" ? -hex : hex;
            }
            while (char.IsDigit(Peek()) || Peek() == '.' || Peek() == 'e' || Peek() == 'E'
                || ((Peek() == '-' || Peek() == '+') && (Peek(-1) == 'e' || Peek(-1) == 'E'))) {
                _pos++;
            }
            string number = sign + _text.Substring(digitsStart, _pos - digitsStart);
            long integer;
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer))
                return integer;
            double real;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
                return real;
            throw Error("Malformed number");
        }

        private string ReadQuotedString()
        {
            char quote = _text[_pos++];
            var sb = new StringBuilder();
            while (true) {
                if (_pos >= _text.Length || _text[_pos] == '\n')
                    throw Error("Unfinished string");
                char c = _text[_pos++];
                if (c == quote)
                    return sb.ToString();
                if (c != '\\') {
                    sb.Append(c);
                    continue;
                }

                char e = Peek();
                _pos++;
                switch (e) {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case '\n': sb.Append('\n'); break;
                    case 'x':
                        sb.Append((char)Convert.ToInt32(_text.Substring(_pos, 2), 16));
                        _pos += 2;
                        break;
                    case 'z':
                        while (char.IsWhiteSpace(Peek())) _pos++;
                        break;
                    default:
                        if (char.IsDigit(e)) {
                            int start = _pos - 1;
                            while (_pos - start < 3 && char.IsDigit(Peek())) _pos++;
                            sb.Append((char)int.Parse(_text.Substring(start, _pos - start), CultureInfo.InvariantCulture));
                        }
                        else {
                            sb.Append(e);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The level of a long bracket ([[ or [==[) opening here, or -1 when there is none.
        /// </summary>
        private int LongBracketLevel()
        {
            if (Peek() != '[')
                return -1;
            int level = 0;
            while (Peek(1 + level) == '=') level++;
            return Peek(1 + level) == '[' ? level : -1;
        }

        private string ReadLongString(int level)
        {
            _pos += level + 2;
            if (Peek() == '\r') _pos++;
            if (Peek() == '\n') _pos++;
            string close = "]" + new string('=', level) + "]";
            int end = _text.IndexOf(close, _pos, StringComparison.Ordinal);
            if (end < 0)
                throw Error("Unfinished long string");
            string result = _text.Substring(_pos, end - _pos);
            _pos = end + close.Length;
            return result;
        }
        #endregion Reading

        #region Mapping
        private static object Map(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsEnum) {
                if (value is string name)
                    return Enum.Parse(type, name, true);
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            var table = value as Dictionary<object, object>;
            if (table == null)
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

            if (type.IsArray) {
                var items = ListItems(table, type.GetElementType());
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return ListItems(table, type.GetGenericArguments()[0]);

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                var arguments = type.GetGenericArguments();
                var dictionary = (IDictionary)Activator.CreateInstance(type);
                foreach (var pair in table) {
                    dictionary[Map(pair.Key, arguments[0])] = Map(pair.Value, arguments[1]);
                }
                return dictionary;
            }

            var result = Activator.CreateInstance(type);
            foreach (var member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance)) {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                if ((property == null || !property.CanWrite) && field == null)
                    continue;

                var attribute = member.GetCustomAttribute<LuaMemberAttribute>();
                object memberValue;
                if (!table.TryGetValue(attribute?.Name ?? member.Name, out memberValue))
                    continue;

                if (property != null)
                    property.SetValue(result, Map(memberValue, property.PropertyType));
                else
                    field.SetValue(result, Map(memberValue, field.FieldType));
            }
            return result;
        }

        private static IList ListItems(Dictionary<object, object> table, Type itemType)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            foreach (var pair in table.Where(x => x.Key is long).OrderBy(x => (long)x.Key)) {
                list.Add(Map(pair.Value, itemType));
            }
            return list;
        }
        #endregion Mapping
    }
}
