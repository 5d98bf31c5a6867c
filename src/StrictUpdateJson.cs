/*
 * Parses a byte buffer as one flat JSON object whose values may only be strings or non-negative
 * integers, and throws InvalidDataException on anything else. Read moves a single cursor through
 * the decoded text, and Skip, Expect and ReadString each advance it by ref. ReadString checks the
 * escape syntax itself, then hands the quoted token to JavaScriptSerializer to unescape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DesktopFir {
internal static class StrictUpdateJson{
internal static Dictionary<string,object> Read(byte[] bytes,int limit){
 if(bytes==null||bytes.Length==0||bytes.Length>limit)throw new InvalidDataException();
 // The decoder is built to throw on invalid bytes, so malformed UTF-8 is rejected instead of being
 // silently replaced.
 string text=new UTF8Encoding(false,true).GetString(bytes); int at=0; var values=new Dictionary<string,object>(StringComparer.Ordinal);
 Skip(text,ref at); Expect(text,ref at,'{'); Skip(text,ref at);
 if(at<text.Length&&text[at]=='}'){at++;}else{
  while(true){
   // Duplicate keys are rejected, and because the comparison is ordinal, "a" and "A" count as
   // different keys.
   string key=ReadString(text,ref at); if(values.ContainsKey(key))throw new InvalidDataException();
   Skip(text,ref at); Expect(text,ref at,':'); Skip(text,ref at); object value;
   // A value that is not a string must be a plain run of digits, with no sign, fraction, exponent,
   // true, false or null. A leading zero is allowed only as "0" on its own, so "007" fails, and
   // numbers above long.MaxValue fail TryParse.
   if(at<text.Length&&text[at]=='"')value=ReadString(text,ref at);
   else{int start=at;while(at<text.Length&&text[at]>='0'&&text[at]<='9')at++; if(start==at||(at-start>1&&text[start]=='0'))throw new InvalidDataException(); long number;if(!long.TryParse(text.Substring(start,at-start),NumberStyles.None,CultureInfo.InvariantCulture,out number))throw new InvalidDataException();value=number;}
   values.Add(key,value); Skip(text,ref at); if(at<text.Length&&text[at]=='}'){at++;break;} Expect(text,ref at,','); Skip(text,ref at); }
 }
 // Anything other than whitespace after the closing brace is rejected.
 Skip(text,ref at); if(at!=text.Length)throw new InvalidDataException(); return values;}
private static void Skip(string text,ref int at){while(at<text.Length&&(text[at]==' '||text[at]=='\t'||text[at]=='\r'||text[at]=='\n'))at++;}
private static void Expect(string text,ref int at,char expected){if(at>=text.Length||text[at++]!=expected)throw new InvalidDataException();}
/// <summary>
/// The substring passed to the serializer keeps both quotes, so it comes back as the unescaped
/// string. OutOfMemoryException is rethrown as it is, and every other error is wrapped.
/// </summary>
private static string ReadString(string text,ref int at){if(at>=text.Length||text[at]!='"')throw new InvalidDataException();int start=at++;while(at<text.Length){char c=text[at++]; if(c<0x20)throw new InvalidDataException(); if(c=='\\'){if(at>=text.Length)throw new InvalidDataException();char e=text[at++];if(e=='u'){if(at+4>text.Length)throw new InvalidDataException();for(int i=0;i<4;i++)if(!Uri.IsHexDigit(text[at++]))throw new InvalidDataException(); }else if("\"\\/bfnrt".IndexOf(e)<0)throw new InvalidDataException();}else if(c=='"'){try{return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(text.Substring(start,at-start));}catch(Exception ex){if(ex is OutOfMemoryException)throw;throw new InvalidDataException("Invalid JSON string.",ex);}}}throw new InvalidDataException();}
}
}
