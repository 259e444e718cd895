/*
 * Converts selected designer controls and timer components, plus their extracted event-handler
 * blocks, to and from one XML string. The selection is wrapped in a throwaway layout document so
 * the regular layout serializer writes and reads it. Handler blocks travel beside it as Handler
 * elements under a versioned root, and TryParse accepts only that root name and version.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Telsaren.Studio.Models.WebLayout;
namespace Telsaren.Studio.Services;
public static class WebDesignerClipboardText { public const string RootElementName="TelsarenStudioWebDesignerClipboard";public const int FormatVersion=1;
 /// <summary>
 /// Returns null when there are neither controls nor timers. Models are deep-cloned so the document
 /// holds copies, and ExtraWideCustomised is set when any cloned control, nested ones included via
 /// pre-order, has an extra-wide placement. The serializer's string is re-parsed so it nests as an
 /// element rather than escaped text.
 /// </summary>
 public static string? TrySerialise(IReadOnlyList<WebControlModel> controls,IReadOnlyList<WebComponentModel>? timers,IReadOnlyList<ExtractedHandlerBlock> handlers){if((controls==null||controls.Count==0)&&(timers==null||timers.Count==0))return null;var document=new WebPageLayoutDocument{Title="Clipboard"};foreach(var model in controls??Array.Empty<WebControlModel>())document.Controls.Add(model.DeepClone());document.ExtraWideCustomised=document.ControlsPreOrder().Any(control=>control.HasExtraWidePlacement);foreach(var timer in timers??Array.Empty<WebComponentModel>())document.Components.Add(timer.DeepClone());var root=new XElement(RootElementName,new XAttribute("version",FormatVersion),new XElement("Layout",XElement.Parse(WebLayoutSerializer.Serialize(document))));foreach(var handler in handlers)root.Add(new XElement("Handler",new XAttribute("component",handler.ComponentName),new XAttribute("event",handler.EventName),new XAttribute("name",handler.HandlerName),new XAttribute("openerIndex",handler.OpenerIndex),handler.Text));return root.ToString(SaveOptions.DisableFormatting);}
 /// <summary>
 /// Outputs start as empty lists, so a false return before the layout is read leaves them empty.
 /// The version must be plain digits under NumberStyles.None ("1" passes, " 1" or "+1" fail) and
 /// equal FormatVersion. Layout must hold exactly one child. One Handler with a blank component,
 /// event or name, or a bad openerIndex, fails the whole parse.
 /// </summary>
 public static bool TryParse(string? text,out List<WebControlModel> controls,out List<WebComponentModel> timers,out List<ExtractedHandlerBlock> handlers){controls=new();timers=new();handlers=new();if(string.IsNullOrWhiteSpace(text))return false;XElement root;try{root=XElement.Parse(text!);}catch(XmlException){return false;}if(!root.Name.LocalName.Equals(RootElementName,StringComparison.Ordinal)||!int.TryParse((string?)root.Attribute("version"),NumberStyles.None,CultureInfo.InvariantCulture,out var version)||version!=FormatVersion)return false;var layout=root.Elements("Layout").FirstOrDefault();if(layout==null||layout.Elements().Count()!=1)return false;if(!WebLayoutSerializer.TryDeserialize(layout.Elements().First().ToString(),out var document,out _,null))return false;controls=document.Controls.ToList();timers=document.Components.ToList();if(controls.Count==0&&timers.Count==0)return false;foreach(var element in root.Elements("Handler")){var component=(string?)element.Attribute("component");var eventName=(string?)element.Attribute("event");var name=(string?)element.Attribute("name");var didParse=int.TryParse((string?)element.Attribute("openerIndex"),NumberStyles.None,CultureInfo.InvariantCulture,out var opener);if(string.IsNullOrWhiteSpace(component)||string.IsNullOrWhiteSpace(eventName)||string.IsNullOrWhiteSpace(name)||!didParse||opener<0)return false;handlers.Add(new ExtractedHandlerBlock(component!,eventName!,name!,opener,element.Value));}return true;}}
