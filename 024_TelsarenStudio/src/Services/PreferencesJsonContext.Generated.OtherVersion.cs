/*
 * Supplies JSON metadata for the preference model's collection and date types, so System.Text.Json
 * can read and write them through this context. Each public property hands out a JsonTypeInfo. It
 * asks Options.GetTypeInfo once and keeps the result in a backing field for later calls. Each
 * Create_ method builds that metadata for a given options instance: a converter registered in the
 * options takes priority, and otherwise the method assembles list, dictionary or value info with a
 * creator and a serialize handler. The serialize handlers write null for a null collection and
 * otherwise emit an array or object, passing each element to the handler for its own type, so
 * nested preferences are written in a single pass.
 */
#pragma warning disable 1591

namespace Telsaren.Studio.Services
{
    using global::Telsaren.Studio.Models;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class PreferencesJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Metadata for string-keyed maps of TokenTextStyle. The cast is needed because GetTypeInfo
        /// returns the non-generic JsonTypeInfo.
        /// </summary>
        public JsonTypeInfo<Dictionary<string, TokenTextStyle>> DictionaryStringTokenTextStyle
        {
            // The first access asks Options and stores the result, and later accesses return the
            // stored info. Nothing locks this, so two threads arriving together may both call
            // GetTypeInfo, and whichever assignment runs last is the one kept.
            get => _DictionaryStringTokenTextStyle ?? (_DictionaryStringTokenTextStyle = (JsonTypeInfo<Dictionary<string, TokenTextStyle>>)Options.GetTypeInfo(typeof(Dictionary<string, TokenTextStyle>)));
        }

        /// <summary>
        /// Builds the metadata from the options passed in rather than reading the cached property,
        /// so the result depends only on that options instance.
        /// </summary>
        private JsonTypeInfo<Dictionary<string, TokenTextStyle>> Create_DictionaryStringTokenTextStyle(JsonSerializerOptions options)
        {
            // If the options carry a converter for this exact type, the helper returns metadata
            // built around that converter. The generated creator and handler below are then never
            // attached, so a runtime converter overrides this code.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, TokenTextStyle>>(options, out JsonTypeInfo<Dictionary<string, TokenTextStyle>> jsonTypeInfo))
            {
                // ObjectCreator gives reading an empty dictionary to fill. SerializeHandler is the
                // direct writing path, used instead of walking the dictionary through general
                // converters.
                JsonCollectionInfoValues<Dictionary<string, TokenTextStyle>> objectInfo = new JsonCollectionInfoValues<Dictionary<string, TokenTextStyle>>()
                {
                    ObjectCreator = static () => new Dictionary<string, TokenTextStyle>(),
                    SerializeHandler = DictionaryStringTokenTextStyleSerializeHandler
                };

                // CreateDictionaryInfo takes the key and value types separately, so the library
                // can resolve TokenTextStyle metadata for each value it reads.
                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, TokenTextStyle>, string, TokenTextStyle>(options, objectInfo);
                // Null sets no per-type number handling, so whatever the options specify applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Tags the info with this context as its source. The tag is set after the if, so
            // metadata that came from a runtime converter is tagged as well.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the whole map straight to the writer. For a map with the single key "keyword",
        /// the output is {"keyword": …}, and the TokenTextStyle handler writes the value in place
        /// of the dots.
        /// </summary>
        private void DictionaryStringTokenTextStyleSerializeHandler(Utf8JsonWriter writer, Dictionary<string, TokenTextStyle> value)
        {
            // A null map becomes the JSON literal null, not an empty object. An empty map falls to
            // the else branch and becomes {}.
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();

                // Entries are written in the dictionary's own enumeration order. Each key is
                // written exactly as it stands, with no key naming policy applied in this handler.
                foreach (KeyValuePair<string, TokenTextStyle> entry in value)
                {
                    writer.WritePropertyName(entry.Key);
                    // The name just written must be followed by one value, which the
                    // TokenTextStyle handler writes. If that handler wrote nothing, the object
                    // would be left malformed.
                    TokenTextStyleSerializeHandler(writer, entry.Value);
                }

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// The same lazy, cached lookup as the TokenTextStyle map, here for string-keyed
        /// WebPublishSettings.
        /// </summary>
        public JsonTypeInfo<Dictionary<string, WebPublishSettings>> DictionaryStringWebPublishSettings
        {
            get => _DictionaryStringWebPublishSettings ?? (_DictionaryStringWebPublishSettings = (JsonTypeInfo<Dictionary<string, WebPublishSettings>>)Options.GetTypeInfo(typeof(Dictionary<string, WebPublishSettings>)));
        }

        /// <summary>
        /// Follows the same steps as Create_DictionaryStringTokenTextStyle: use a runtime converter
        /// if one exists, otherwise build generated dictionary info, then set the originating
        /// resolver.
        /// </summary>
        private JsonTypeInfo<Dictionary<string, WebPublishSettings>> Create_DictionaryStringWebPublishSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, WebPublishSettings>>(options, out JsonTypeInfo<Dictionary<string, WebPublishSettings>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<Dictionary<string, WebPublishSettings>> objectInfo = new JsonCollectionInfoValues<Dictionary<string, WebPublishSettings>>()
                {
                    ObjectCreator = static () => new Dictionary<string, WebPublishSettings>(),
                    SerializeHandler = DictionaryStringWebPublishSettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, WebPublishSettings>, string, WebPublishSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Mirrors the TokenTextStyle map handler. Null gives null, empty gives {}, and each value
        /// goes through WebPublishSettingsSerializeHandler.
        /// </summary>
        private void DictionaryStringWebPublishSettingsSerializeHandler(Utf8JsonWriter writer, Dictionary<string, WebPublishSettings> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();

                foreach (KeyValuePair<string, WebPublishSettings> entry in value)
                {
                    // The key is written first as the property name. The call on the next line
                    // must write exactly one value right after it.
                    writer.WritePropertyName(entry.Key);
                    WebPublishSettingsSerializeHandler(writer, entry.Value);
                }

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Metadata for plain string-to-string maps, fetched once and cached like the other
        /// properties.
        /// </summary>
        public JsonTypeInfo<Dictionary<string, string>> DictionaryStringString
        {
            get => _DictionaryStringString ?? (_DictionaryStringString = (JsonTypeInfo<Dictionary<string, string>>)Options.GetTypeInfo(typeof(Dictionary<string, string>)));
        }

        /// <summary>
        /// Same converter-first construction as the other two dictionary builders, with string as
        /// both the key and the value type.
        /// </summary>
        private JsonTypeInfo<Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, string>>(options, out JsonTypeInfo<Dictionary<string, string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<Dictionary<string, string>> objectInfo = new JsonCollectionInfoValues<Dictionary<string, string>>()
                {
                    ObjectCreator = static () => new Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Unlike the other two map handlers, the values here are plain strings that need no nested
        /// handler. For example, {"a":"x","b":"y"} comes from two entries.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, Dictionary<string, string> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();

                foreach (KeyValuePair<string, string> entry in value)
                {
                    // WriteString writes the name and the value together. A null value is written
                    // as JSON null, so entries with null values are kept rather than dropped.
                    writer.WriteString(entry.Key, entry.Value);
                }

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Metadata for the list of AiConnection entries.
        /// </summary>
        public JsonTypeInfo<List<AiConnection>> ListAiConnection
        {
            get => _ListAiConnection ?? (_ListAiConnection = (JsonTypeInfo<List<AiConnection>>)Options.GetTypeInfo(typeof(List<AiConnection>)));
        }

        /// <summary>
        /// Same pattern as the dictionaries, but it uses CreateListInfo, which needs only the
        /// element type.
        /// </summary>
        private JsonTypeInfo<List<AiConnection>> Create_ListAiConnection(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<AiConnection>>(options, out JsonTypeInfo<List<AiConnection>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<AiConnection>> objectInfo = new JsonCollectionInfoValues<List<AiConnection>>()
                {
                    ObjectCreator = static () => new List<AiConnection>(),
                    SerializeHandler = ListAiConnectionSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<AiConnection>, AiConnection>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the list as a JSON array. A null list becomes null and an empty list becomes [].
        /// </summary>
        private void ListAiConnectionSerializeHandler(Utf8JsonWriter writer, List<AiConnection> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                // Walks by index from 0 to Count, so the array keeps the list's order. Three
                // connections, for example, give [ {…}, {…}, {…} ].
                for (int i = 0; i < value.Count; i++)
                {
                    // AiConnectionSerializeHandler writes each element, so how a null element
                    // appears in the output is decided by that handler.
                    AiConnectionSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for the list of IdeScriptWatchpointPreferences, cached after the first lookup.
        /// </summary>
        public JsonTypeInfo<List<IdeScriptWatchpointPreferences>> ListIdeScriptWatchpointPreferences
        {
            get => _ListIdeScriptWatchpointPreferences ?? (_ListIdeScriptWatchpointPreferences = (JsonTypeInfo<List<IdeScriptWatchpointPreferences>>)Options.GetTypeInfo(typeof(List<IdeScriptWatchpointPreferences>)));
        }

        private JsonTypeInfo<List<IdeScriptWatchpointPreferences>> Create_ListIdeScriptWatchpointPreferences(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<IdeScriptWatchpointPreferences>>(options, out JsonTypeInfo<List<IdeScriptWatchpointPreferences>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<IdeScriptWatchpointPreferences>> objectInfo = new JsonCollectionInfoValues<List<IdeScriptWatchpointPreferences>>()
                {
                    ObjectCreator = static () => new List<IdeScriptWatchpointPreferences>(),
                    SerializeHandler = ListIdeScriptWatchpointPreferencesSerializeHandler
                };

                // List info whose elements are IdeScriptWatchpointPreferences. Reading fills a new
                // List created by ObjectCreator.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<IdeScriptWatchpointPreferences>, IdeScriptWatchpointPreferences>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null or an array, one element per entry in list order, each through
        /// IdeScriptWatchpointPreferencesSerializeHandler.
        /// </summary>
        private void ListIdeScriptWatchpointPreferencesSerializeHandler(Utf8JsonWriter writer, List<IdeScriptWatchpointPreferences> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    IdeScriptWatchpointPreferencesSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for the list of IdeScriptWatchPreferences. It is a separate element type from
        /// the watchpoint list above.
        /// </summary>
        public JsonTypeInfo<List<IdeScriptWatchPreferences>> ListIdeScriptWatchPreferences
        {
            get => _ListIdeScriptWatchPreferences ?? (_ListIdeScriptWatchPreferences = (JsonTypeInfo<List<IdeScriptWatchPreferences>>)Options.GetTypeInfo(typeof(List<IdeScriptWatchPreferences>)));
        }

        private JsonTypeInfo<List<IdeScriptWatchPreferences>> Create_ListIdeScriptWatchPreferences(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<IdeScriptWatchPreferences>>(options, out JsonTypeInfo<List<IdeScriptWatchPreferences>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<IdeScriptWatchPreferences>> objectInfo = new JsonCollectionInfoValues<List<IdeScriptWatchPreferences>>()
                {
                    ObjectCreator = static () => new List<IdeScriptWatchPreferences>(),
                    SerializeHandler = ListIdeScriptWatchPreferencesSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<IdeScriptWatchPreferences>, IdeScriptWatchPreferences>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same array writing as the other list handlers, delegating each element to
        /// IdeScriptWatchPreferencesSerializeHandler.
        /// </summary>
        private void ListIdeScriptWatchPreferencesSerializeHandler(Utf8JsonWriter writer, List<IdeScriptWatchPreferences> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    IdeScriptWatchPreferencesSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for the list of ProjectWorkspaceTabState entries.
        /// </summary>
        public JsonTypeInfo<List<ProjectWorkspaceTabState>> ListProjectWorkspaceTabState
        {
            get => _ListProjectWorkspaceTabState ?? (_ListProjectWorkspaceTabState = (JsonTypeInfo<List<ProjectWorkspaceTabState>>)Options.GetTypeInfo(typeof(List<ProjectWorkspaceTabState>)));
        }

        private JsonTypeInfo<List<ProjectWorkspaceTabState>> Create_ListProjectWorkspaceTabState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<ProjectWorkspaceTabState>>(options, out JsonTypeInfo<List<ProjectWorkspaceTabState>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<ProjectWorkspaceTabState>> objectInfo = new JsonCollectionInfoValues<List<ProjectWorkspaceTabState>>()
                {
                    ObjectCreator = static () => new List<ProjectWorkspaceTabState>(),
                    SerializeHandler = ListProjectWorkspaceTabStateSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<ProjectWorkspaceTabState>, ProjectWorkspaceTabState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The array order follows the list order, so the tab states are written in the same
        /// sequence the list holds them.
        /// </summary>
        private void ListProjectWorkspaceTabStateSerializeHandler(Utf8JsonWriter writer, List<ProjectWorkspaceTabState> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    ProjectWorkspaceTabStateSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for the list of RecentProject entries.
        /// </summary>
        public JsonTypeInfo<List<RecentProject>> ListRecentProject
        {
            get => _ListRecentProject ?? (_ListRecentProject = (JsonTypeInfo<List<RecentProject>>)Options.GetTypeInfo(typeof(List<RecentProject>)));
        }

        private JsonTypeInfo<List<RecentProject>> Create_ListRecentProject(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<RecentProject>>(options, out JsonTypeInfo<List<RecentProject>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<RecentProject>> objectInfo = new JsonCollectionInfoValues<List<RecentProject>>()
                {
                    ObjectCreator = static () => new List<RecentProject>(),
                    SerializeHandler = ListRecentProjectSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<RecentProject>, RecentProject>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null, [], or one value per RecentProject in list order through
        /// RecentProjectSerializeHandler.
        /// </summary>
        private void ListRecentProjectSerializeHandler(Utf8JsonWriter writer, List<RecentProject> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    RecentProjectSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for the list of RemoteTarget entries.
        /// </summary>
        public JsonTypeInfo<List<RemoteTarget>> ListRemoteTarget
        {
            get => _ListRemoteTarget ?? (_ListRemoteTarget = (JsonTypeInfo<List<RemoteTarget>>)Options.GetTypeInfo(typeof(List<RemoteTarget>)));
        }

        private JsonTypeInfo<List<RemoteTarget>> Create_ListRemoteTarget(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<RemoteTarget>>(options, out JsonTypeInfo<List<RemoteTarget>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<RemoteTarget>> objectInfo = new JsonCollectionInfoValues<List<RemoteTarget>>()
                {
                    ObjectCreator = static () => new List<RemoteTarget>(),
                    SerializeHandler = ListRemoteTargetSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<RemoteTarget>, RemoteTarget>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same array writing as the other list handlers, with each element passed to
        /// RemoteTargetSerializeHandler.
        /// </summary>
        private void ListRemoteTargetSerializeHandler(Utf8JsonWriter writer, List<RemoteTarget> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    RemoteTargetSerializeHandler(writer, value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for lists of plain strings.
        /// </summary>
        public JsonTypeInfo<List<string>> ListString
        {
            get => _ListString ?? (_ListString = (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>)));
        }

        private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out JsonTypeInfo<List<string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<string>> objectInfo = new JsonCollectionInfoValues<List<string>>()
                {
                    ObjectCreator = static () => new List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };

                // Builds list info with string as the element type, used when no runtime converter
                // for List<string> is registered.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Strings need no nested handler, so each element is written directly. A list holding "a"
        /// and "b" gives ["a","b"].
        /// </summary>
        private void ListStringSerializeHandler(Utf8JsonWriter writer, List<string> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                for (int i = 0; i < value.Count; i++)
                {
                    // WriteStringValue writes the string as a JSON string, escaping it as the
                    // writer's encoder requires. A null element becomes null.
                    writer.WriteStringValue(value[i]);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Metadata for DateTime values, cached after the first lookup like the collection
        /// properties.
        /// </summary>
        public JsonTypeInfo<global::System.DateTime> DateTime
        {
            get => _DateTime ?? (_DateTime = (JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));
        }

        /// <summary>
        /// Scalar types get no creator or serialize handler. The info only wraps a converter.
        /// </summary>
        private JsonTypeInfo<global::System.DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                // Without a runtime override, the library's built-in DateTimeConverter reads and
                // writes the value as ISO 8601 text.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for DateTimeOffset values, kept separate from DateTime because the offset is
        /// part of the value.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ?? (_DateTimeOffset = (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset)));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for int values, looked up and cached the same way as the properties above.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            // The cast to JsonTypeInfo<int> needs the options to return int metadata for
            // typeof(int); a mismatched result would throw on the cast.
            get => _Int32 ?? (_Int32 = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }
    }
}
