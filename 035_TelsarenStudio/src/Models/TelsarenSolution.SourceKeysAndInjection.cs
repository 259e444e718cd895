/*
 * Builds dotted compilation keys and module-ancestor chains for source files by following their
 * parent-module references, and splices generated layout code into designer, window and web
 * sources. A parent is resolved by id first, then by name, but only when that name belongs to
 * exactly one file. Layout injection puts generated text right after the class's Begin line and
 * may also add initialiser calls to constructors. It records each generated span as a segment so
 * positions in the combined text can be traced back to a generated source name. Each key lookup
 * rebuilds the whole key map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Models
{
	/// <summary>
	/// Represents an Telsaren solution (.oslo file) that can contain multiple projects.
	/// </summary>
	public partial class TelsarenSolution
	{
		/// <summary>
		/// Each file's key comes from a recursive walk up its parents, with a fresh visited set per
		/// file. Example: module "Core" in namespace "App" with child "Utils" whose ParentModule is
		/// "Core" gives "App.Core" and "App.Core.Utils".
		/// </summary>
		internal static Dictionary<SourceFile, string> BuildSourceKeyMap(IReadOnlyCollection<SourceFile> files)
		{
			// Files with a blank id are left out here. Two ids equal ignoring case make
			// ToDictionary throw.
			Dictionary<string, SourceFile> byId = files
					.Where(file => !string.IsNullOrWhiteSpace(file.Id))
					.ToDictionary(file => file.Id, file => file, System.StringComparer.OrdinalIgnoreCase);
			// A name shared by two or more files is dropped, so a name reference never picks one
			// of them arbitrarily. Such references fall back to the raw ParentModule text in
			// BuildSourceKey.
			Dictionary<string, SourceFile> byUniqueName = files
					.GroupBy(file => file.Name, System.StringComparer.OrdinalIgnoreCase)
					.Where(group => group.Count() == 1)
					.ToDictionary(group => group.Key, group => group.Single(), System.StringComparer.OrdinalIgnoreCase);
			Dictionary<SourceFile, string> sourceKeysBySource = new Dictionary<SourceFile, string>();

			foreach (SourceFile file in files)
			{
				sourceKeysBySource[file] = BuildSourceKey(file, byId, byUniqueName, new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));
			}

			return sourceKeysBySource;
		}

		/// <summary>
		/// Maps each file to its enclosing modules, nearest first.
		/// </summary>
		internal static Dictionary<SourceFile, IReadOnlyList<SourceFile>> BuildSourceModuleAncestors(
			IReadOnlyCollection<SourceFile> files)
		{
			// Unlike BuildSourceKeyMap, blank ids are not filtered out. Two files whose ids match
			// ignoring case, including two blank ids, make ToDictionary throw.
			Dictionary<string, SourceFile> byId = files.ToDictionary(
					file => file.Id,
					file => file,
					System.StringComparer.OrdinalIgnoreCase);
			Dictionary<string, SourceFile> byName = files
					.GroupBy(file => file.Name, System.StringComparer.OrdinalIgnoreCase)
					.Where(group => group.Count() == 1)
					.ToDictionary(group => group.Key, group => group.Single(), System.StringComparer.OrdinalIgnoreCase);

			return files.ToDictionary(
					file => file,
					file =>
					{
						var ancestors = new List<SourceFile>();
						// Seeding the set with the file itself stops a cycle back to the start.
						// Example: with A → B → A, the result for A is [B].
						var visited = new HashSet<SourceFile> { file };
						SourceFile parentModule = ResolveParentModule(file, byId, byName);

						// The walk also ends at the first parent that is missing or is not a
						// Module, so a non-module parent cuts off everything above it.
						while (parentModule != null
								&& parentModule.Kind == SourceKind.Module
								&& visited.Add(parentModule))
						{
							ancestors.Add(parentModule);
							parentModule = ResolveParentModule(parentModule, byId, byName);
						}

						return (IReadOnlyList<SourceFile>)ancestors;
					});
		}

		/// <summary>
		/// Compares against every generated key ignoring case. When no key matches, it falls back
		/// to the first file whose bare name matches.
		/// </summary>
		private static bool TryFindSourceFileByCompilationKey(
			IReadOnlyCollection<SourceFile> files,
			string sourceKey,
			out SourceFile sourceFile)
		{
			foreach (KeyValuePair<SourceFile, string> entry in BuildSourceKeyMap(files))
			{
				if (entry.Value.Equals(sourceKey, System.StringComparison.OrdinalIgnoreCase))
				{
					sourceFile = entry.Key;
					return true;
				}
			}

			sourceFile = files.FirstOrDefault(file => file.Name.Equals(sourceKey, System.StringComparison.OrdinalIgnoreCase));
			return sourceFile != null;
		}

		private static bool TryGetCompilationKeyForSourceFile(
			IReadOnlyCollection<SourceFile> files,
			SourceFile sourceFile,
			out string sourceKey)
		{
			// Membership uses the collection's Contains, so a file from outside the set gets an
			// empty key and false.
			if (!files.Contains(sourceFile))
			{
				sourceKey = string.Empty;
				return false;
			}

			return BuildSourceKeyMap(files).TryGetValue(sourceFile, out sourceKey);
		}

		/// <summary>
		/// visited holds ids. A repeated id means the parent chain loops, and the repeated file
		/// ends the key with its namespace-qualified name.
		/// </summary>
		private static string BuildSourceKey(
			SourceFile file,
			IReadOnlyDictionary<string, SourceFile> byId,
			IReadOnlyDictionary<string, SourceFile> byUniqueName,
			HashSet<string> visited)
		{
			if (!visited.Add(file.Id))
			{
				return QualifySourceName(file.Namespace, file.Name);
			}

			// A file with no parent reference is keyed as Namespace.Name, or just Name when the
			// namespace is blank.
			if (!HasParentModule(file))
			{
				return QualifySourceName(file.Namespace, file.Name);
			}

			SourceFile parentModule = ResolveParentModule(file, byId, byUniqueName);
			// The parent is named but cannot be resolved, because it is absent or its name is
			// ambiguous, so the ParentModule text becomes the qualifier. If only an unmatched id
			// was given, the key is the bare name.
			if (parentModule == null)
			{
				return QualifySourceName(file.ParentModule, file.Name);
			}

			// The parent's key already carries the chain's namespace, so the child's own Namespace
			// is not used.
			return BuildSourceKey(parentModule, byId, byUniqueName, visited) + "." + file.Name;
		}

		private static SourceFile ResolveParentModule(
			SourceFile file,
			IReadOnlyDictionary<string, SourceFile> byId,
			IReadOnlyDictionary<string, SourceFile> byUniqueName)
		{
			// An id that matches no file falls through to the name lookup rather than failing.
			if (!string.IsNullOrWhiteSpace(file.ParentModuleId)
					&& byId.TryGetValue(file.ParentModuleId, out SourceFile parentById))
			{
				return parentById;
			}

			if (!string.IsNullOrWhiteSpace(file.ParentModule)
					&& byUniqueName.TryGetValue(file.ParentModule, out SourceFile parentByName))
			{
				return parentByName;
			}

			return null;
		}

		private static bool HasParentModule(SourceFile file)
		{
			return !string.IsNullOrWhiteSpace(file.ParentModuleId) || !string.IsNullOrWhiteSpace(file.ParentModule);
		}

		/// <summary>
		/// Groups child files under "id:" or "name:" prefixed keys, so an id and a module name with
		/// the same text never collide.
		/// </summary>
		private static Dictionary<string, List<SourceFile>> BuildChildrenByParentMap(IEnumerable<SourceFile> files)
		{
			var children = new Dictionary<string, List<SourceFile>>(System.StringComparer.OrdinalIgnoreCase);

			foreach (SourceFile file in files.Where(HasParentModule))
			{
				string key = GetChildParentLookupKey(file);
				if (!children.TryGetValue(key, out List<SourceFile> list))
				{
					list = new List<SourceFile>();
					children[key] = list;
				}

				list.Add(file);
			}

			return children;
		}

		private static string GetChildParentLookupKey(SourceFile file)
		{
			// When both references are set, the id wins, so such a child is filed only under its
			// parent's id.
			return string.IsNullOrWhiteSpace(file.ParentModuleId)
					? "name:" + file.ParentModule
					: "id:" + file.ParentModuleId;
		}

		private static bool TryGetChildrenForModule(
			Dictionary<string, List<SourceFile>> byParent,
			SourceFile module,
			out List<SourceFile> children)
		{
			// Children listed by id are found first. If the id key is missing, the lookup falls
			// back to children that named this module.
			return (!string.IsNullOrWhiteSpace(module.Id)
					&& byParent.TryGetValue("id:" + module.Id, out children))
					|| byParent.TryGetValue("name:" + module.Name, out children);
		}

		private static string QualifySourceName(string qualifier, string name)
		{
			return string.IsNullOrWhiteSpace(qualifier) ? name : qualifier + "." + name;
		}

		/// <summary>
		/// Wrapping applies only to top-level files that have a namespace and whose code does not
		/// already open with a Namespace statement.
		/// </summary>
		internal static bool ShouldWrapInNamespace(SourceFile file, string code)
		{
			if (HasParentModule(file))
			{
				return false;
			}

			if (string.IsNullOrWhiteSpace(file.Namespace))
			{
				return false;
			}

			// Without Multiline, ^ anchors only at the very start, so leading whitespace is
			// allowed. A Namespace statement after any other text does not prevent wrapping.
			if (Regex.IsMatch(code, @"^\s*Namespace\s+", RegexOptions.IgnoreCase))
			{
				return false;
			}

			return true;
		}

		private static string WrapInNamespace(SourceFile file, string code)
		{
			return $"Namespace {file.Namespace}\n{code.TrimEnd()}\nEnd Namespace\n";
		}

		private static void AddNamespaceWrapperSegments(
			string fileName,
			string wrappedCode,
			Dictionary<string, List<NestedSourceSegment>> nestedSegments)
		{
			AddGeneratedSegment(fileName, new NestedSourceSegment(GeneratedNamespaceWrapperSourceName, 1, 1, 1), nestedSegments);

			int closingLine = CountLines(wrappedCode.TrimEnd());
			if (closingLine > 1)
			{
				AddGeneratedSegment(fileName, new NestedSourceSegment(GeneratedNamespaceWrapperSourceName, closingLine, 1, 1), nestedSegments);
			}
		}

		/// <summary>
		/// Counts lines as line feeds plus one, so "\r\n" counts once. Empty text counts as one
		/// line.
		/// </summary>
		private static int CountLines(string text)
		{
			if (text.Length == 0)
			{
				return 1;
			}

			int line = 1;
			foreach (char character in text)
			{
				if (character == '\n')
				{
					line++;
				}
			}

			return line;
		}

		internal static int FindLastEndModule(string code)
		{
			// RightToLeft returns the last match, and Multiline lets ^ match at each line start.
			// The index is where that line begins, including its indentation. \b rejects names
			// such as "End ModuleX".
			Match match = Regex.Match(
				code,
				@"^[ \t]*End\s+Module\b",
				RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.RightToLeft);
			return match.Success ? match.Index : -1;
		}

		/// <summary>
		/// If the source file is a designer or window with a layout, generates layout code
		/// and inserts it after the Begin line of the designer class. Returns the
		/// (possibly modified) source code.
		/// </summary>
		private static string InjectLayoutCode(
			SourceFile file,
			TelsarenProject project,
			IEnumerable<SourceFile> sharedCode,
			string sourceKey,
			Dictionary<string, string> projectInheritanceMap,
			ProjectControlIndex projectControls,
			out List<NestedSourceSegment> generatedSegments)
		{
			generatedSegments = new List<NestedSourceSegment>();

			// The pattern binds before ||, so anything other than a Designer or Window, or a blank
			// layout, returns the code unchanged.
			if (file.Kind is not SourceKind.Designer and not SourceKind.Window || string.IsNullOrWhiteSpace(file.Layout))
			{
				return file.Code;
			}

			// Find the Designer class source and get its Begin line index
			if (!TryGetDesignerClassSource(file.Code, file.Name, out string designerClassSource, out int beginLine))
			{
				return file.Code;
			}

			var parser = new Telsaren.Studio.Services.SourceMemberParser();
			ParsedSourceFile designerSource = ParseDesignerSource(parser, designerClassSource);
			var constructors = designerSource?.Members
					.OfType<MethodMemberInfo>()
					.Where(member => member.Kind == MemberKind.Constructor)
					.ToList()
				?? new List<MethodMemberInfo>();
			// Generated names are checked against both the code and the layout, and each later
			// name also avoids the earlier ones, so the three members never clash.
			string highLevelContext = file.Code + "\n" + file.Layout;
			string initialiserName = GenerateUniqueGeneratedMemberName(
					highLevelContext,
					"__TelsarenStudioInitialiseDesigner_" + TelsarenIdentifierNameRules.Normalise(file.Name, "DesignerOwner"));
			string initialisedPropertyName = GenerateUniqueGeneratedMemberName(
					highLevelContext,
					"__TelsarenStudioDesignerInitialised_" + TelsarenIdentifierNameRules.Normalise(file.Name, "DesignerOwner"),
					initialiserName);
			string timerCleanupHelperBaseName = GenerateUniqueGeneratedMemberName(
					highLevelContext,
					"__TelsarenStudioDesignerTimerCleanup_" + TelsarenIdentifierNameRules.Normalise(file.Name, "DesignerOwner"),
					initialiserName,
					initialisedPropertyName);
			// No re-bootstrapping happens for "Window", "ContainerControl" or any name recognised
			// as a built-in control type.
			bool rebootstrapOnAttach = !(file.Name.Equals("Window", System.StringComparison.OrdinalIgnoreCase)
					|| file.Name.Equals("ContainerControl", System.StringComparison.OrdinalIgnoreCase)
					|| Telsaren.Studio.ViewModels.DesignerControlViewModel.CanonicaliseBuiltInControlType(file.Name) != null);
			// The layout code takes on lifecycle initialisation when there is no re-bootstrap or
			// no constructor can be called without arguments.
			bool injectForLifecycle = !rebootstrapOnAttach
					|| !constructors.Any(ConstructorAcceptsNoArguments);

			string layoutCode = GenerateLayoutCode(
				file.Name,
				file.Layout,
				designerClassSource,
				project,
				sharedCode,
				projectInheritanceMap,
				projectControls,
				file.Kind == SourceKind.Window,
				initialiserName,
				initialisedPropertyName,
				timerCleanupHelperBaseName,
				injectForLifecycle,
				rebootstrapOnAttach);
			if (string.IsNullOrEmpty(layoutCode))
			{
				return file.Code;
			}

			string injectedCode = file.Code;
			// Initialiser calls go into constructors only in the re-bootstrap case, tagged with
			// the same layout source name as the inserted block.
			if (rebootstrapOnAttach)
			{
				injectedCode = InjectDesignerInitialisationCalls(
						file.Code,
						constructors,
						initialiserName,
						GeneratedDesignerLayoutSourcePrefix + sourceKey + ">",
						out List<NestedSourceSegment> editorConstructorSegments);
				generatedSegments.AddRange(editorConstructorSegments);
			}

			int beginLineIndex = GetIndexAfterLine(file.Code, beginLine - 1);
			// The Begin offset was measured on the original code; the constructor injection adds
			// its calls inside constructors, after the Begin line, so the text before it is
			// unchanged and the offset holds in the injected code.
			int insertionOffset = beginLineIndex;

			string insertedText = layoutCode + System.Environment.NewLine;
			// The segment is computed from injectedCode and the offset before the splice, so it
			// describes where insertedText lands.
			generatedSegments.Add(CreateGeneratedSegment(
				injectedCode,
				insertionOffset,
				insertedText,
				GeneratedDesignerLayoutSourcePrefix + sourceKey + ">"));
			// The splice is prefix up to the offset, then the generated block, then the rest, in a
			// builder sized for both.
			var sb = new StringBuilder(injectedCode.Length + insertedText.Length);
			sb.Append(injectedCode, 0, insertionOffset);
			sb.Append(insertedText);
			sb.Append(injectedCode, insertionOffset, injectedCode.Length - insertionOffset);

			return sb.ToString();
		}

		/// <summary>
		/// Works like InjectLayoutCode but for web pages, navigation bars and web controls. Its
		/// layout must already be in validatedWebLayouts.
		/// </summary>
		private static string InjectWebPageLayoutCode(
			SourceFile file,
			string sourceKey,
			IReadOnlyDictionary<SourceFile, Models.WebLayout.WebPageLayoutDocument> validatedWebLayouts,
			out List<NestedSourceSegment> generatedSegments)
		{
			generatedSegments = new List<NestedSourceSegment>();

			// Any missing piece returns the original code with no segments: a wrong kind, no
			// layout, no validated layout or no class source.
			if (file.Kind is not SourceKind.WebPage and not SourceKind.NavigationBar and not SourceKind.WebControl
					|| string.IsNullOrWhiteSpace(file.Layout)
					|| validatedWebLayouts == null
					|| !validatedWebLayouts.TryGetValue(file, out Models.WebLayout.WebPageLayoutDocument layout)
					|| !TryGetDesignerClassSource(file.Code, file.Name, out string webClassSource, out int beginLine))
			{
				return file.Code;
			}

			var parser = new Telsaren.Studio.Services.SourceMemberParser();
			ParsedSourceFile webSource = ParseDesignerSource(parser, webClassSource);
			var constructors = webSource?.Members
					.OfType<MethodMemberInfo>()
					.Where(member => member.Kind == MemberKind.Constructor)
					.ToList()
				?? new List<MethodMemberInfo>();
			string highLevelContext = file.Code + "\n" + file.Layout;
			// Fixed base names are made unique against the code and the layout, and each later
			// name also avoids the earlier ones.
			string initialiserName = GenerateUniqueGeneratedMemberName(highLevelContext, GeneratedWebLayoutInitialiserName);
			string initialisedPropertyName = GenerateUniqueGeneratedMemberName(
					highLevelContext,
					GeneratedWebInitialisedPropertyName,
					initialiserName);
			string timerCleanupHelperBaseName = GenerateUniqueGeneratedMemberName(
					highLevelContext,
					GeneratedWebTimerCleanupHelperBaseName,
					initialiserName,
					initialisedPropertyName);
			string layoutCode = GenerateWebPageLayoutCode(
					layout,
					webClassSource,
					initialiserName,
					initialisedPropertyName,
					timerCleanupHelperBaseName,
					constructors.Count == 0,
					file.Kind == SourceKind.NavigationBar);
			if (string.IsNullOrEmpty(layoutCode))
			{
				return file.Code;
			}

			string injectedCode = file.Code;
			if (constructors.Count > 0)
			{
				// Navigation bars get designer-style constructor calls, while pages and web
				// controls get the web-specific calls.
				if (file.Kind == SourceKind.NavigationBar)
				{
					injectedCode = InjectDesignerInitialisationCalls(
							file.Code,
							constructors,
							initialiserName,
							GeneratedWebLayoutSourcePrefix + sourceKey + ">",
							out List<NestedSourceSegment> navigationBarConstructorSegments);
					generatedSegments.AddRange(navigationBarConstructorSegments);
				}
				else
				{
					injectedCode = InjectWebInitialisationCalls(
							file.Code,
							constructors,
							initialiserName,
							GeneratedWebLayoutSourcePrefix + sourceKey + ">",
							out List<NestedSourceSegment> webConstructorSegments);
					generatedSegments.AddRange(webConstructorSegments);
				}
			}

			// As with designers, constructor calls land after the Begin line, so an offset taken
			// from file.Code still holds in injectedCode.
			int beginLineIndex = GetIndexAfterLine(file.Code, beginLine - 1);
			int insertionOffset = beginLineIndex;
			string insertedText = layoutCode + System.Environment.NewLine;
			generatedSegments.Add(CreateGeneratedSegment(
				injectedCode,
				insertionOffset,
				insertedText,
				GeneratedWebLayoutSourcePrefix + sourceKey + ">"));

			var sb = new StringBuilder(injectedCode.Length + insertedText.Length);
			sb.Append(injectedCode, 0, insertionOffset);
			sb.Append(insertedText);
			sb.Append(injectedCode, insertionOffset, injectedCode.Length - insertionOffset);
			return sb.ToString();
		}
	}

}
