/*
 * Parses UTF-8 bytes into a ZentanorJsonValue tree by recursive descent, accepting only objects,
 * arrays, strings and nonnegative integers. Read parses one value, skips whitespace and requires
 * the end of the text. Value dispatches on the first character, and every branch shares the
 * position cursor and the depth counter. Any violation, including a size or nesting limit, throws
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zalnetra.QuasaLin.ModuleHost
{
    internal sealed class ZentanorStrictJsonReader
    {
        private readonly string text;
        private int position;
        private int depth;
        /// <summary>
        /// The UTF-8 decoder is built to throw, so invalid byte sequences fail here; GetString
        /// keeps a leading byte-order mark as U+FEFF, and Value then rejects it as an unsupported
        /// value.
        /// </summary>
        private ZentanorStrictJsonReader(byte[] bytes)
        {
            text=new UTF8Encoding(false,true).GetString(bytes);
            // Any raw NUL character in the decoded text is refused before parsing starts.
            if(text.IndexOf('\0')>=0) throw new InvalidDataException("JSON contains a null character.");
        }
        public static ZentanorJsonValue Read(byte[] bytes)
        {
            if(bytes==null||bytes.Length==0) throw new InvalidDataException("JSON is empty.");
            var reader=new ZentanorStrictJsonReader(bytes);
            var value=reader.Value();
            reader.White();
            // Only whitespace may follow the top-level value; for "{} x" the check fails with the
            // position at the x.
            if(reader.position!=reader.text.Length) throw new InvalidDataException("JSON has trailing data.");
            return value;
        }
        private ZentanorJsonValue Value()
        {
            White();
            if(position>=text.Length) throw new InvalidDataException("JSON is truncated.");
            char c=text[position];
            if(c=='{') return Object();
            if(c=='[') return Array();
            if(c=='"') return new ZentanorJsonValue{StringValue=String()};
            // Only a digit can start a number, so -1, true or null fall through to the
            // unsupported-value error.
            if(c>='0'&&c<='9') return new ZentanorJsonValue{IntegerValue=Integer()};
            throw new InvalidDataException("JSON contains an unsupported value.");
        }
        private ZentanorJsonValue Object()
        {
            // Depth is raised before the brace is consumed; an empty object returns at once with
            // an ordinal dictionary.
            Enter(); position++; var d=new Dictionary<string,ZentanorJsonValue>(StringComparer.Ordinal); White();
            if(Take('}')){Leave();return new ZentanorJsonValue{ObjectValue=d};}
            for(;;)
            {
                White(); if(position>=text.Length||text[position]!='"') throw new InvalidDataException("JSON object key is invalid.");
                // Keys compare ordinally, so "a" and "A" differ; an empty key, a key over 128
                // characters or a repeated key fails.
                string key=String(); if(key.Length==0||key.Length>128||d.ContainsKey(key)) throw new InvalidDataException("JSON object key is duplicated or invalid.");
                // After each member, a closing brace or a comma must follow, so a trailing comma
                // as in {"a":1,} fails at the key check on the next pass.
                White(); Need(':'); d.Add(key,Value()); White();
                if(Take('}')){Leave();return new ZentanorJsonValue{ObjectValue=d};}
                Need(',');
            }
        }
        private ZentanorJsonValue Array()
        {
            Enter(); position++; var list=new List<ZentanorJsonValue>(); White();
            if(Take(']')){Leave();return new ZentanorJsonValue{ArrayValue=list};}
            for(;;)
            {
                // The count is checked before each add, so 4096 elements pass and the 4097th
                // throws.
                if(list.Count>=4096) throw new InvalidDataException("JSON array exceeds its bound.");
                list.Add(Value()); White(); if(Take(']')){Leave();return new ZentanorJsonValue{ArrayValue=list};} Need(',');
            }
        }
        private string String()
        {
            Need('"'); var b=new StringBuilder();
            while(position<text.Length)
            {
                char c=text[position++];
                if(c=='"') return b.ToString();
                if(c<' ') throw new InvalidDataException("JSON string contains a control character.");
                if(c!='\\') { b.Append(c); continue; }
                if(position>=text.Length) throw new InvalidDataException("JSON escape is truncated.");
                char e=text[position++];
                if(e=='"'||e=='\\'||e=='/') b.Append(e);
                else if(e=='b') b.Append('\b');
                else if(e=='f') b.Append('\f');
                else if(e=='n') b.Append('\n');
                else if(e=='r') b.Append('\r');
                else if(e=='t') b.Append('\t');
                else if(e=='u') b.Append(Unicode());
                else throw new InvalidDataException("JSON escape is invalid.");
                if(b.Length>2048) throw new InvalidDataException("JSON string exceeds its bound.");
            }
            throw new InvalidDataException("JSON string is truncated.");
        }
        private char Unicode()
        {
            if(position+4>text.Length) throw new InvalidDataException("JSON Unicode escape is truncated.");
            int value=0; for(int i=0;i<4;i++){ int h=Hex(text[position++]); if(h<0) throw new InvalidDataException("JSON Unicode escape is invalid."); value=value*16+h; }
            char ch=(char)value; if(char.IsSurrogate(ch)) throw new InvalidDataException("JSON surrogate escapes are not accepted in package metadata.");
            return ch;
        }
        private long Integer()
        {
            int start=position;
            // A leading zero is consumed alone, so in 012 the integer is 0 and the following 1
            // fails later as invalid punctuation.
            if(text[position]=='0') position++;
            else while(position<text.Length&&text[position]>='0'&&text[position]<='9') position++;
            // A dot, exponent or sign right after the digits rejects forms such as 1.5, 1e3 and
            // 3-.
            if(position<text.Length&&(text[position]=='.'||text[position]=='e'||text[position]=='E'||text[position]=='+'||text[position]=='-')) throw new InvalidDataException("JSON number must be a nonnegative integer.");
            string raw=text.Substring(start,position-start);
            // long.MaxValue has 19 digits; TryParse then rejects larger 19-digit values such as
            // 9999999999999999999.
            if((raw.Length>1&&raw[0]=='0')||raw.Length>19) throw new InvalidDataException("JSON integer is noncanonical.");
            long result;
            if(!long.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out result)) throw new InvalidDataException("JSON integer is out of range.");
            return result;
        }
        private static int Hex(char c){ if(c>='0'&&c<='9') return c-'0'; if(c>='A'&&c<='F') return c-'A'+10; if(c>='a'&&c<='f') return c-'a'+10; return -1; }
        /// <summary>
        /// Eight nested containers are allowed and entering a ninth throws; Leave is skipped on
        /// errors, but a failed reader is never used again.
        /// </summary>
        private void Enter(){ if(++depth>8) throw new InvalidDataException("JSON nesting exceeds its bound."); }
        private void Leave(){ depth--; }
        private void White(){ while(position<text.Length&&(text[position]==' '||text[position]=='\t'||text[position]=='\r'||text[position]=='\n')) position++; }
        private bool Take(char c){ if(position<text.Length&&text[position]==c){position++;return true;} return false; }
        private void Need(char c){ if(!Take(c)) throw new InvalidDataException("JSON punctuation is invalid."); }
    }
}
