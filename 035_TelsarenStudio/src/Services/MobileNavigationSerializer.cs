/*
 * Converts a MobileNavigationDocument to and from XML, with a MobileNavigation root holding one
 * Node element per navigation node, nested to mirror Children. Both directions run EnsureValid on
 * the document. Deserialize is strict: it rejects unexpected elements, unlisted or namespaced
 * attributes, non-whitespace text, GUIDs not in "D" form, kind names outside the enum, more than
 * five children per node and nesting beyond three levels. Every failure is an
 * InvalidOperationException carrying the same prefix.
 */
using System.Globalization;
using System.Xml.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
namespace Telsaren.Studio.Services;
public static class MobileNavigationSerializer
{
 public static XElement Serialize(MobileNavigationDocument document){document.EnsureValid();return new XElement("MobileNavigation",new XAttribute("version",document.Version),WriteNode(document.Root));}
 public static MobileNavigationDocument Deserialize(XElement element)
 {
  Check(element,"MobileNavigation",["version"]);
  // NumberStyles.None rejects signs and surrounding whitespace, so values such as "-1" or " 2"
  // fail here.
  if(!int.TryParse(element.Attribute("version")?.Value,NumberStyles.None,CultureInfo.InvariantCulture,out int version))throw Invalid("Missing or invalid navigation version.");
  XElement[] roots=element.Elements().ToArray();
  if(roots.Length!=1)throw Invalid("Navigation requires exactly one root node.");
  MobileNavigationDocument document=new(){Version=version,Root=ReadNode(roots[0],1)};document.EnsureValid();return document;
 }
 /// <summary>
 /// An empty header or icon and a null ID are left out, and ReadNode turns a missing attribute back
 /// into "" or null, so a document survives a round trip.
 /// </summary>
 static XElement WriteNode(MobileNavigationNode node)=>new("Node",new XAttribute("id",node.Id.ToString("D")),new XAttribute("kind",node.Kind),node.Header.Length==0?null:new XAttribute("header",node.Header),node.Icon.Length==0?null:new XAttribute("icon",node.Icon),node.SourceId is {} source?new XAttribute("sourceId",source.ToString("D")):null,node.InitialTabId is {} initial?new XAttribute("initialTabId",initial.ToString("D")):null,node.Children.Select(WriteNode));
 static MobileNavigationNode ReadNode(XElement element,int depth)
 {
  // The root is read at depth 1, so root, child and grandchild are allowed and a great-grandchild
  // at depth 4 throws.
  if(depth>3)throw Invalid("Navigation exceeds the maximum composition depth of 3.");
  // Checking against the enum's names means numeric strings like "1", which Enum.Parse would
  // accept, are rejected.
  Check(element,"Node",["id","kind","header","icon","sourceId","initialTabId"]);string? kind=element.Attribute("kind")?.Value;if(kind is null||!Enum.GetNames<MobileNavigationNodeKind>().Contains(kind))throw Invalid("Unknown navigation kind '"+kind+"'.");
  // Take(6) stops counting at six, so an oversized child list is not fully enumerated.
  if(element.Elements().Take(6).Count()>5)throw Invalid("Too many navigation children.");
  MobileNavigationNode node=new(){Id=ReadGuid(element,"id")??throw Invalid("Missing node ID."),Kind=Enum.Parse<MobileNavigationNodeKind>(kind),Header=element.Attribute("header")?.Value??"",Icon=element.Attribute("icon")?.Value??"",SourceId=ReadGuid(element,"sourceId"),InitialTabId=ReadGuid(element,"initialTabId"),Children=element.Elements().Select(child=>ReadNode(child,depth+1)).ToList()};
  return node;
 }
 /// <summary>
 /// A missing attribute yields null, while a present value not in the hyphenated 36-character form
 /// throws.
 /// </summary>
 static Guid? ReadGuid(XElement element,string name)=>element.Attribute(name)is null?null:Guid.TryParseExact(element.Attribute(name)!.Value,"D",out Guid value)?value:throw Invalid("Invalid "+name+" GUID.");
 static void Check(XElement element,string name,string[] attributes)
 {
  if(element.Name!=name||element.Attributes().Any(a=>a.Name.Namespace!=XNamespace.None||!attributes.Contains(a.Name.LocalName)))throw Invalid("Unknown element or attribute in <"+name+">.");
  // Whitespace-only text between elements, such as indentation, is allowed.
  if(element.Nodes().OfType<XText>().Any(t=>!string.IsNullOrWhiteSpace(t.Value)))throw Invalid("Unexpected text in <"+name+">.");
 }
 static InvalidOperationException Invalid(string message)=>new("mob.navigation.invalid-document: "+message);
}
