/*
 * Serves built-in API lookups for web code from the plugin-bound web catalog, but routes members
 * listed as browser members to the plugin-bound legacy web drawing catalog. Create takes the
 * browser member list from the prepared canvas client sources. It then drops any member whose
 * method name is referenced by code still treated as server side, either directly or through
 * members already dropped.
 */
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
namespace Telsaren.Studio.Services;
/// <summary>
/// ForMember looks up "Type.Member" in the set, which Create builds case-insensitively. A hit
/// returns the browser catalog, which Create binds to the legacy drawing catalog; anything else
/// returns the server catalog.
/// </summary>
internal sealed class WebDrawingApiCatalog(IReadOnlySet<string> browserMembers,IBuiltInApiCatalog server,IBuiltInApiCatalog browser):IBuiltInApiCatalog{public IBuiltInApiCatalog ForMember(string declaringType,string memberName)=>browserMembers.Contains($"{declaringType}.{memberName}")?browser:server;
 /// <summary>
 /// Client members are keyed as file name without extension plus member name, so Draw in Canvas.cs
 /// gives Canvas.Draw, and with none found the plain server catalog is returned. The loop runs to a
 /// fixed point. Each pass collects every identifier in members outside the set, then removes set
 /// members whose method name matches, whatever their type. If server A calls B and B calls C, pass
 /// one removes B, pass two removes C, and pass three removes nothing and stops.
 /// </summary>
 internal static IBuiltInApiCatalog Create(TelsarenSolution solution,TelsarenProject project,CompilationSources application,IReadOnlyList<ApiMetadata>? pluginApis=null){var apis=pluginApis??Array.Empty<ApiMetadata>();var server=Bind(StdLibMetadata.WebCatalog,apis);var legacy=Bind(StdLibMetadata.LegacyWebDrawingCatalog,apis);var prepared=WebCanvasClientCompiler.Prepare(solution,project,application);var parser=new SourceMemberParser();var browserClasses=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var (path,code)in prepared.Sources){var parsed=parser.Parse(code);if(parsed!=null)foreach(var member in parsed.Members)browserClasses.Add($"{Path.GetFileNameWithoutExtension(path)}.{member.Name}");}if(browserClasses.Count==0)return server;var files=solution.SharedCode.Concat(project.Sources).ToArray();var typeNames=TelsarenSolution.BuildSourceKeyMap(files);var members=files.Select(source=>new{Source=source,Parsed=parser.Parse(source.Code)}).Where(item=>item.Parsed!=null).SelectMany(item=>item.Parsed!.Members.Select(member=>(Name:$"{typeNames[item.Source]}.{member.Name}",Method:member.Name,Code:$"{member.OpenerText}\n{member.Body}\n{member.CloserText}"))).ToArray();while(true){var called=members.Where(member=>!browserClasses.Contains(member.Name)).SelectMany(member=>new Lexer(member.Code,"Web drawing contract").Tokenize()).Where(token=>token.Type==TokenType.Identifier).Select(token=>token.Lexeme).ToHashSet(StringComparer.OrdinalIgnoreCase);var removed=false;foreach(var member in members)if(called.Contains(member.Method))removed|=browserClasses.Remove(member.Name);if(!removed)break;}
 return new WebDrawingApiCatalog(browserClasses,server,legacy);}
 /// <summary>
 /// Returns the host unchanged when there are no plugin APIs. Otherwise it composes them under
 /// "web", and if that fails it throws with every diagnostic joined by "; ".
 /// </summary>
 private static IBuiltInApiCatalog Bind(IBuiltInApiCatalog host,IReadOnlyList<ApiMetadata> apis){if(apis.Count==0)return host;var binding=PluginApiCatalog.Compose(host,"web",apis);return binding.Success?binding.Catalog!:throw new InvalidOperationException(string.Join("; ",binding.Diagnostics.Select(diagnostic=>diagnostic.ToString())));}
/// <summary>
/// This and every lookup below ask the server catalog only; the browser catalog is reached solely
/// through ForMember.
/// </summary>
public bool ContainsGlobalFunction(string functionName)=>server.ContainsGlobalFunction(functionName);
public IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName)=>server.GetGlobalFunctionOverloads(functionName);
public MemberDescriptor? GetGlobalFunction(string functionName)=>server.GetGlobalFunction(functionName);
public IEnumerable<string> GetRegisteredGlobalFunctionNames()=>server.GetRegisteredGlobalFunctionNames();
public IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type)=>server.GetEvents(type);
public IReadOnlyList<MemberDescriptor> GetMembers(string typeName)=>server.GetMembers(typeName);
public MemberDescriptor? GetMember(string typeName,string memberName,bool preferShared=false)=>server.GetMember(typeName,memberName,preferShared);
public IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName,string memberName)=>server.GetMemberOverloads(typeName,memberName);
public IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type)=>server.GetAllMembers(type);
public bool ContainsType(string typeName)=>server.ContainsType(typeName);
public bool HasType(string typeName)=>server.HasType(typeName);
public bool CanConstructType(string typeName)=>server.CanConstructType(typeName);
public bool CanInheritType(string typeName)=>server.CanInheritType(typeName);
public string? GetTypeBaseName(string typeName)=>server.GetTypeBaseName(typeName);
public DeprecationInfo? GetTypeDeprecation(string typeName)=>server.GetTypeDeprecation(typeName);
public IEnumerable<string> GetRegisteredTypeNames()=>server.GetRegisteredTypeNames();
public IReadOnlySet<string> GetInterfaces(string typeName)=>server.GetInterfaces(typeName);}
