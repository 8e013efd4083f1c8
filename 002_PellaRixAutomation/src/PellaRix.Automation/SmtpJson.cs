using System.Text.Json.Serialization;

namespace PellaRix.Automation;

/// <summary>La forma JSON de <see cref="SmtpSettings"/> en las preferencias, con la seguridad por nombre.</summary>
[JsonSourceGenerationOptions(UseStringEnumConverter = true)]
[JsonSerializable(typeof(SmtpSettings))]
internal sealed partial class SmtpJson : JsonSerializerContext;
