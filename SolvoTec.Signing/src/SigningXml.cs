/*
 * Shared XML helpers: Read parses with the original-chain reader settings and keeps whitespace.
 * Write emits unindented UTF-8 without a BOM, entitizes newlines and leaves the stream open so it
 * can be read back.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace SolvoTec.Signing;
internal static class SigningXml
{
    internal static XDocument Read(string xml){using var r=XmlReader.Create(new StringReader(xml),SatOriginalChain.ReaderSettings());return XDocument.Load(r,LoadOptions.PreserveWhitespace);}
    internal static string Write(XDocument document){using var m=new MemoryStream();using(var w=XmlWriter.Create(m,new XmlWriterSettings{Encoding=new UTF8Encoding(false,true),Indent=false,NewLineHandling=NewLineHandling.Entitize,CheckCharacters=true,CloseOutput=false})){document.Save(w);}return Encoding.UTF8.GetString(m.ToArray());}
}
