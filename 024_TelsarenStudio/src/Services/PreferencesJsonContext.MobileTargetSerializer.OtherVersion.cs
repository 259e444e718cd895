/*
 * Writes MobileLocalTargetState values as JSON objects and supplies the Preferences serialization
 * contract for the Preferences JSON context. The state writer emits a fixed set of named
 * properties and hands the nested SelectedTarget to the context's MobileExecutionTarget contract.
 * The Preferences property caches its contract, obtained from Options on first access.
 * Create_Preferences builds that contract from object metadata unless a runtime converter already
 * supplies it.
 */
#pragma warning disable
namespace Telsaren.Studio.Services
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Telsaren.Studio.Models;
    using global::Telsaren.Studio.Models.AppStore;
    using global::Telsaren.Studio.Models.Automation;
    using global::Telsaren.Studio.Models.Collab;
    using global::Telsaren.Studio.Models.Http;
    using global::Telsaren.Studio.Models.MobileDesigner;
    using global::Telsaren.Studio.Models.MonoGame;
    using global::Telsaren.Studio.Models.Solution;
    using global::Telsaren.Studio.Models.Testing;
    using global::Telsaren.Studio.TestingViewModels;
    using global::Telsaren.Studio.ViewModels;
    using global::Telsaren.Studio.ViewModels.Installer;
    
    /// <summary>
    /// Source generation context for Preferences JSON serialization (AOT-compatible).
    /// </summary>
    internal partial class PreferencesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void MobileLocalTargetStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Telsaren.Studio.Models.MobileDesigner.MobileLocalTargetState? value)
        {
            // A null state becomes a JSON null literal rather than an empty object, so readers
            // must accept null here.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Properties are written in this fixed order. Every property is written on each call,
            // even when its value is empty.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_selectedTarget);
            // The target goes through the MobileExecutionTarget contract, so whatever
            // representation that contract defines is used instead of a plain string.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SelectedTarget, this.MobileExecutionTarget);
            // Utf8JsonWriter writes a JSON null for a null string value, so an unset id still
            // appears as a key with null.
            writer.WriteString(PropName_selectedSimulatorId, value.SelectedSimulatorId);
            writer.WriteString(PropName_selectedDeviceUdid, value.SelectedDeviceUdid);
            writer.WriteString(PropName_developmentTeamId, value.DevelopmentTeamId);
            writer.WriteString(PropName_developmentSigningIdentityName, value.DevelopmentSigningIdentityName);
            writer.WriteString(PropName_distributionTeamId, value.DistributionTeamId);
            writer.WriteString(PropName_distributionSigningIdentityName, value.DistributionSigningIdentityName);
            writer.WriteString(PropName_distributionProvisioningProfileName, value.DistributionProvisioningProfileName);
            // The flag is always present as true or false.
            writer.WriteBoolean(PropName_isMobilePreviewSelected, value.IsMobilePreviewSelected);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telsaren.Studio.Models.Preferences> Preferences
        {
            // The ??= stores the first result. Later reads return the same instance without asking
            // Options again. The cast relies on Options resolving this exact type.
            get => _Preferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telsaren.Studio.Models.Preferences>)Options.GetTypeInfo(typeof(global::Telsaren.Studio.Models.Preferences));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telsaren.Studio.Models.Preferences> Create_Preferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for Preferences registered in options at runtime takes precedence. In
            // that case the object metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Telsaren.Studio.Models.Preferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Telsaren.Studio.Models.Preferences> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telsaren.Studio.Models.Preferences> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Telsaren.Studio.Models.Preferences>
                {
                    // Instances come from the parameterless constructor. That is why both
                    // constructor-parameter entries are null.
                    ObjectCreator = () => new global::Telsaren.Studio.Models.Preferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Telsaren.Studio.Models.Preferences).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PreferencesSerializeHandler
                };
                
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Telsaren.Studio.Models.Preferences>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs on both paths, so either contract reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
