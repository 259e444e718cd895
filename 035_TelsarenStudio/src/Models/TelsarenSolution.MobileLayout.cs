/*
 * Turns a mobile page's layout document into page-class source and merges it into the page's code.
 * The injector declares a property per authored control and builds a run-once initialisation
 * method that creates the controls, sets their authored properties, wires event handlers and, when
 * needed, starts timers on navigation. It inserts that text after the designer class line and
 * records segments that map the generated lines back to the layout and to handler methods. The
 * manifest builder then collects navigation factories, page entries, images and resources for the
 * mobile compiler, and picks the lowest layout version the pages' features need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telsaren.Compiler;
using Telsaren.Studio.Services;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Models
{
	public partial class TelsarenSolution
	{
		/// <summary>
		/// Returns the page code with the generated members inserted. If there is no layout
		/// document for the source or no designer class is found, it returns the code unchanged and
		/// the segment list stays empty.
		/// </summary>
		private static string InjectMobilePageLayoutCode(
			SourceFile source,
			string sourceKey,
			IReadOnlyDictionary<SourceFile, MobileLayoutDocument> documents,
			out List<NestedSourceSegment> segments)
		{
			// The list is assigned before the early return so callers always get a list, even when
			// nothing is injected.
			segments = new List<NestedSourceSegment>();
			if (documents == null ||
				!documents.TryGetValue(source, out var document) ||
				!TryGetDesignerClassSource(source.Code, source.Name, out var designerSource, out var designerIndex))
				return source.Code;

			// A null parse result gives an empty constructor array, which leads to a generated
			// default constructor below.
			var parsed = ParseDesignerSource(new SourceMemberParser(), designerSource);
			var constructors = parsed?.Members
				.OfType<MethodMemberInfo>()
				.Where(member => member.Kind == MemberKind.Constructor)
				.ToArray() ?? Array.Empty<MethodMemberInfo>();
			// Each name is made unique against the code and the layout text, and later names also
			// avoid the earlier generated names so the three never collide.
			string sourceText = source.Code + "\n" + source.Layout;
			string generatedMethod = GenerateUniqueGeneratedMemberName(sourceText, "__TelsarenMobileInitialise_" + source.Name);
			string flag = GenerateUniqueGeneratedMemberName(sourceText, "__TelsarenMobileInitialised_" + source.Name, generatedMethod);
			// Only timers whose StartsAutomatically value parses as true are started. bool.Parse
			// throws on text other than True or False.
			var timers = document.NonVisualComponents
				.Where(timer => bool.Parse(MobileInitialProperties.ValueFor(timer, "StartsAutomatically")))
				.ToArray();
			string timerStartMethod = timers.Length == 0
				? null
				: GenerateUniqueGeneratedMemberName(
					sourceText,
					"__TelsarenStudioMobileStartTimers_" + source.Name,
					generatedMethod,
					flag);

			var generated = new StringBuilder();
			foreach (var control in document.AuthoredControlsInOrder())
			{
				// Public scope emits no modifier; any other scope is written before Property, for
				// example Private Property.
				string scope = control.Scope == MobileControlScope.Public ? "" : control.Scope + " ";
				generated.AppendLine($"{scope}Property {control.Name} As {control.ClassName}");
			}

			generated.AppendLine($"Private Property {flag} As Boolean");
			// When the class has no constructor, one is generated that calls the base constructor
			// and then the initialiser. Existing constructors get the call injected further down
			// instead.
			if (constructors.Length == 0)
			{
				generated.AppendLine("Constructor()");
				generated.AppendLine("Super.Constructor()");
				generated.AppendLine($"{generatedMethod}()");
				generated.AppendLine("End Constructor");
			}

			generated.AppendLine($"Private Sub {generatedMethod}()");
			// The flag makes the initialiser do its work once, so a second call returns at once.
			generated.AppendLine($"If {flag} Then Return");
			generated.AppendLine($"{flag} = True");
			foreach (var control in document.AuthoredControlsInOrder())
			{
				// Non-visual controls are timers. They get only an interval and an OwnTimer call,
				// with no name or other properties.
				if (control.IsNonVisual)
				{
					string interval = MobileInitialProperties.ValueFor(control, "Interval");
					generated.AppendLine($"{control.Name} = New Timer(Duration.FromMilliseconds({interval}))");
					generated.AppendLine($"OwnTimer({control.Name})");
					continue;
				}
				generated.AppendLine($"{control.Name} = New {control.ClassName}()");
				generated.AppendLine($"{control.Name}.Name = \"{TelsarenSolution.EscapeString(control.Name)}\"");
				var properties = MobileInitialProperties.ForType(control.Type).ToList();
				// For a slider or steps control with an instance class and both bounds authored,
				// the order of assignment depends on the current Maximum. With Maximum 100 and
				// authored bounds 150 to 300, 150 > 100, so Maximum = 300 is set before Minimum =
				// 150 and the range is never inverted.
				if (control.InstanceClass != null &&
					(control.Type == MobileLayoutControlType.Slider || control.Type == MobileLayoutControlType.Steps) &&
					control.InitialProperties.ContainsKey("Minimum") &&
					control.InitialProperties.ContainsKey("Maximum"))
				{
					string minimum = MobileInitialProperties.ValueFor(control, "Minimum");
					string maximum = MobileInitialProperties.ValueFor(control, "Maximum");
					generated.AppendLine($"If {minimum} > {control.Name}.Maximum Then");
					generated.AppendLine($"{control.Name}.Maximum = {maximum}");
					generated.AppendLine($"{control.Name}.Minimum = {minimum}");
					generated.AppendLine("Else");
					generated.AppendLine($"{control.Name}.Minimum = {minimum}");
					generated.AppendLine($"{control.Name}.Maximum = {maximum}");
					generated.AppendLine("End If");
					properties.RemoveAll(property => property.Name == "Minimum" || property.Name == "Maximum");
				}
				else if ((control.Type == MobileLayoutControlType.Slider || control.Type == MobileLayoutControlType.Steps) &&
					double.Parse(MobileInitialProperties.ValueFor(control, "Minimum"), System.Globalization.CultureInfo.InvariantCulture) > 100)
				{
					// When the authored Minimum is above 100, Maximum is moved just before Minimum
					// in the list so it is assigned first. For Minimum 150 the order becomes
					// Maximum, then Minimum.
					var maximum = properties.Single(property => property.Name == "Maximum");
					properties.Remove(maximum);
					properties.Insert(properties.FindIndex(property => property.Name == "Minimum"), maximum);
				}
				foreach (var property in properties)
				{
					string value = property.Canonicalise(MobileInitialProperties.ValueFor(control, property));
					bool isTimePickerTime = control.Type == MobileLayoutControlType.TimePicker &&
											(property.Name == "Hour" || property.Name == "Minute");
					// Hour and Minute on a time picker are written only when an initial time
					// exists. Any other property is skipped when it equals its default, unless an
					// instance-class control authored it explicitly.
					bool skip = isTimePickerTime
						? !MobileInitialProperties.TimePickerInitialTime(control).HasValue
						: value == property.DefaultValue &&
						  (control.InstanceClass == null || !control.InitialProperties.ContainsKey(property.Name));
					if (!skip)
					{
						if (property.Kind == MobileInitialPropertyKind.StringList)
						{
							// Instance-class controls have their rows cleared before the authored
							// rows are added. An empty value adds no rows, where splitting it
							// would have added one blank row.
							if (control.InstanceClass != null)
								generated.AppendLine($"{control.Name}.RemoveAllRows()");
							foreach (string row in value.Length == 0 ? Array.Empty<string>() : value.Split('\n'))
								generated.AppendLine($"{control.Name}.AddRow(\"{TelsarenSolution.EscapeString(row)}\")");
						}
						else if (property.Kind == MobileInitialPropertyKind.Tree)
						{
							if (control.InstanceClass != null)
								generated.AppendLine($"{control.Name}.RemoveAllNodes()");
							// Node variables are prefixed with the initialiser and control names
							// so they stay distinct across controls.
							TelsarenSolution.EmitAuthoredTreeNodes(
								generated,
								control.Name,
								generatedMethod + "_" + control.Name,
								MobileTreeText.Parse(value));
						}
						else
						{
							// An empty text colour emits no assignment at all.
							if (property.Name == "TextColour" && value.Length == 0)
								continue;
							// Empty values map to fallbacks: no image gives Nothing, no colour
							// gives white, no date gives DateTime.Now, and an empty
							// SelectedRowIndex gives -1. Any other kind is written as its raw
							// text.
							string literal = property.Kind switch
							{
								MobileInitialPropertyKind.String => $"\"{TelsarenSolution.EscapeString(value)}\"",
								MobileInitialPropertyKind.Image => value.Length == 0 ? "Nothing" : $"Picture.FromAsset(\"{TelsarenSolution.EscapeString(value)}\")",
								MobileInitialPropertyKind.CoreEnum or MobileInitialPropertyKind.WidgetEnum => $"{property.EnumType}.{value}",
								MobileInitialPropertyKind.Colour => $"Colour.FromHex(\"{TelsarenSolution.EscapeString(value.Length == 0 ? "#FFFFFF" : value)}\")",
								MobileInitialPropertyKind.DateTime => value.Length == 0 ? "DateTime.Now" : $"DateTime.Parse(\"{value}\")",
								MobileInitialPropertyKind.Integer when property.Name == "SelectedRowIndex" && value.Length == 0 => "-1",
								_ => value
							};
							generated.AppendLine($"{control.Name}.{property.Name} = {literal}");
						}
					}
				}
			}

			// Pairs the line of each generated AddHandler with the opener line of its handler
			// method. These pairs become nested segments below.
			var generatedLineToNestedEnd = new List<(int GeneratedLine, int ChildEnd)>();
			foreach (var handler in TelsarenSolution.BuildMobileHandlerSources(
				new Dictionary<SourceFile, MobileLayoutDocument> { [source] = document },
				new Dictionary<SourceFile, string> { [source] = sourceKey }))
			{
				var eventMethod = parsed.Members.OfType<MethodMemberInfo>().First(member =>
					member.Name.Equals(handler.MethodName, StringComparison.OrdinalIgnoreCase));
				// One is added to the line count of the text generated so far, which gives the
				// position of the AddHandler line appended next.
				generatedLineToNestedEnd.Add((CountInsertedLines(generated.ToString()) + 1, eventMethod.OpenerLine));
				generated.AppendLine($"AddHandler {handler.EventSourceName}.{handler.EventName}, AddressOf {handler.MethodName}");
			}
			// Timers start on each NavigatedTo rather than in the initialiser.
			if (timerStartMethod != null)
				generated.AppendLine($"AddHandler Me.NavigatedTo, AddressOf {timerStartMethod}");
			generated.AppendLine("End Sub");
			if (timerStartMethod != null)
			{
				generated.AppendLine($"Private Sub {timerStartMethod}(args As MobileNavigationEventArgs)");
				foreach (var timer in timers)
					generated.AppendLine($"{timer.Name}.Start()");
				generated.AppendLine("End Sub");
			}

			string generatedToken = GeneratedMobileLayoutSourcePrefix + sourceKey + ">";
			// Initialiser calls are added to each existing constructor, and the segments for those
			// insertions come back in the out list.
			string injected = InjectDesignerInitialisationCalls(
				source.Code,
				constructors,
				generatedMethod,
				generatedToken,
				out segments);
			// The constructor-call injection adds text only after the class line, so the index
			// holds in the injected code.
			int insertionIndex = GetIndexAfterLine(source.Code, designerIndex - 1);
			string text = generated + Environment.NewLine;
			foreach (var nested in generatedLineToNestedEnd)
			{
				segments.Add(new NestedSourceSegment(
					sourceKey,
					CountLines(injected[..insertionIndex]) + nested.GeneratedLine - 1,
					1,
					0)
				{
					ChildStartLine = nested.ChildEnd
				});
			}
			segments.Add(CreateGeneratedSegment(injected, insertionIndex, text, generatedToken));
			return injected.Insert(insertionIndex, text);
		}

		/// <summary>
		/// Emits the tree depth-first. The parents map holds, for each level, the variable of the
		/// node last emitted there, and level 0 attaches to RootItem. With prefix P, a root node
		/// becomes P_TreeNode_1 and its first child becomes P_TreeNode_2 under P_TreeNode_1.
		/// </summary>
		private static void EmitAuthoredTreeNodes(
			StringBuilder generated,
			string controlName,
			string prefix,
			IReadOnlyList<MobileAuthoredTreeNode> nodes)
		{
			int counter = 0;
			var parents = new Dictionary<int, string>();
			void Emit(IReadOnlyList<MobileAuthoredTreeNode> children, int level)
			{
				string parent = level == 0 ? controlName + ".RootItem" : parents[level - 1];
				foreach (var node in children)
				{
					string variable = prefix + "_TreeNode_" + ++counter;
					generated.AppendLine($"Dim {variable} As TreeViewItem = {controlName}.NewTreeNode({parent})");
					generated.AppendLine($"{variable}.Title = \"{TelsarenSolution.EscapeString(node.Title)}\"");
					generated.AppendLine($"{variable}.Subtitle = \"{TelsarenSolution.EscapeString(node.Subtitle)}\"");
					parents[level] = variable;
					Emit(node.Children, level + 1);
					// Deeper levels are dropped after a node's subtree is done, so a later
					// sibling's children cannot reuse a stale parent.
					foreach (int oldLevel in parents.Keys.Where(existing => existing > level).ToArray())
						parents.Remove(oldLevel);
				}
			}
			Emit(nodes, 0);
		}

		private MobileCompilationManifest BuildMobileManifest(
			TelsarenProject project,
			IReadOnlyDictionary<SourceFile, MobileLayoutDocument> documents,
			CompilationSources compilation)
		{
			// Keys are built only for application-scope sources, and page entries below look their
			// keys up in this map.
			var sourceKeys = BuildSourceKeyMap(
				project.Sources.Where(source => source.BuildScope == SourceBuildScope.Application).ToArray());
			string combinedSourceText = string.Join(
				"\n",
				compilation.Sources.Select(source => source.Item2));
			// The module name is made unique against the text of every compilation source.
			string rootsModuleName = GenerateUniqueGeneratedMemberName(
				combinedSourceText,
				"__TelsarenMobileRoots");
			var factories = new StringBuilder("Module " + rootsModuleName + "\n");
			var navigation = project.Metadata.MobileNavigation?.Root;
			// Without navigation metadata, a single page node for the default page is used. Single
			// throws unless exactly one source matches that name, ignoring case.
			if (navigation == null)
			{
				var first = project.Sources.Single(source => source.Name.Equals(project.BuildSettings.DefaultMobilePage, StringComparison.OrdinalIgnoreCase));
				navigation = new MobileNavigationNode
				{
					Id = Guid.Parse(first.Id),
					Kind = MobileNavigationNodeKind.Page,
					SourceId = Guid.Parse(first.Id)
				};
			}
			// The projection receives the factories builder, so any code it appends lands inside
			// the module before End Module is written.
			var projectedNavigation = BuildMobileNavigationProjection(project, documents, navigation, factories);
			var pages = documents.Select(entry =>
			{
				var layout = entry.Value;
				return new MobilePageCompilationEntry(
					entry.Key.Id,
					entry.Key.Name,
					sourceKeys[entry.Key],
					sourceKeys[entry.Key],
					layout,
					rootsModuleName);
			}).ToArray();
			factories.AppendLine("End Module");
			compilation.Sources.Add(("<generated: mobile navigation>", factories.ToString()));
			// Each image variant is mapped to a path under Assets/Images/ together with its scale.
			var images = Telsaren.Studio.Services.SolutionAssetResolver.GetEffectiveImageAssets(this, project)
				.Select(asset => new MobileImageReference(
					asset.LogicalPath,
					asset.Variants
						.Select(variant => new MobileImageVariantReference("Assets/Images/" + variant.RelativePath, variant.Scale))
						.ToArray()))
				.ToArray();
			// The highest-tier feature found decides the version. A page with a footer row but no
			// version 6 layout gives 9, and pages with none of these features give 5.
			int requiredVersion = pages.Any(page => page.Layout.Version == 6)
				? 10
				: pages.Any(page => page.Layout.FooterRowId.HasValue)
					? 9
					: pages.Any(page => page.DefaultTitleStyle != MobilePageTitleStyle.Automatic)
						? 8
						: pages.Any(page => page.ToolbarPlacement != MobileToolbarPlacement.Automatic)
							? 7
							: pages.Any(page => page.ToolbarActions != null)
								? 6
								: 5;
			// Resource data is copied into arrays for the manifest.
			return new MobileCompilationManifest(
				requiredVersion,
				rootsModuleName,
				projectedNavigation,
				pages,
				images,
				ProjectAssetDeployment.CollectResources(this, project, null).Select(resource =>
					new MobileResource(resource.RelativePath, resource.Data.ToArray())).ToArray());
		}
	}
}
