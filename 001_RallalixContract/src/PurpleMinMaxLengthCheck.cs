/*
 * Translates four string-valued JSON fields to and from their enum types for System.Text.Json.
 * Schema24 has twelve identifiers, some in reverse-DNS form and some ending in .exe. Configuration
 * has three lowercase names, BrowserStatus five camelCase names, and CaptureFailure three upper
 * snake-case names. Each Read matches the whole string ordinally, and each Write emits the same
 * string for the member, so values round-trip. Both directions throw a plain Exception on anything
 * unlisted. Each converter has a stateless shared Singleton and depends on no other converter or
 * call order.
 */
using System;
using System.Text.Json;
using Rallalix.Contract;
using System.Text.Json.Serialization;

namespace Rallalix.Contract
{
    /// <summary>
    /// Wire strings differ in form from member names; for example, "com.google.Chrome.canary" maps
    /// to ComGoogleChromeCanary. A member's name therefore cannot stand in for its wire text.
    /// </summary>
    internal class Schema24Converter : JsonConverter<Schema24>
    {
        public override bool CanConvert(Type t) => t == typeof(Schema24);

        public override Schema24 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null falls to the throw, and a non-string token makes GetString throw
            // InvalidOperationException. Matching is case-sensitive, so "chrome.exe" is accepted
            // and "Chrome.exe" is rejected.
            switch (reader.GetString())
            {
                case "chrome.exe":
                    return Schema24.ChromeExe;
                case "com.apple.Safari":
                    return Schema24.ComAppleSafari;
                case "com.brave.Browser":
                    return Schema24.ComBraveBrowser;
                case "com.google.Chrome":
                    return Schema24.ComGoogleChrome;
                // "com.google.Chrome" and this string are separate cases. A string switch compares
                // the full value, so the longer identifier never matches the shorter case, and the
                // reverse is also true.
                case "com.google.Chrome.canary":
                    return Schema24.ComGoogleChromeCanary;
                case "com.microsoft.edgemac":
                    return Schema24.ComMicrosoftEdgemac;
                case "com.operasoftware.Opera":
                    return Schema24.ComOperasoftwareOpera;
                case "com.vivaldi.Vivaldi":
                    return Schema24.ComVivaldiVivaldi;
                case "company.thebrowser.Browser":
                    return Schema24.CompanyThebrowserBrowser;
                case "firefox.exe":
                    return Schema24.FirefoxExe;
                case "msedge.exe":
                    return Schema24.MsedgeExe;
                case "org.chromium.Chromium":
                    return Schema24.OrgChromiumChromium;
            }
            // Reached for any of the twelve strings with different case, added whitespace or an
            // extra segment, and for any unlisted identifier. The message does not include the
            // text that was read.
            throw new Exception("Cannot unmarshal type Schema24");
        }

        /// <summary>
        /// Emits the same twelve strings that Read accepts, so any member written and read back
        /// returns itself. Undefined numeric enum values fall through to the throw.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Schema24 value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Schema24.ChromeExe:
                    JsonSerializer.Serialize(writer, "chrome.exe", options);
                    return;
                case Schema24.ComAppleSafari:
                    JsonSerializer.Serialize(writer, "com.apple.Safari", options);
                    return;
                case Schema24.ComBraveBrowser:
                    JsonSerializer.Serialize(writer, "com.brave.Browser", options);
                    return;
                case Schema24.ComGoogleChrome:
                    JsonSerializer.Serialize(writer, "com.google.Chrome", options);
                    return;
                case Schema24.ComGoogleChromeCanary:
                    JsonSerializer.Serialize(writer, "com.google.Chrome.canary", options);
                    return;
                case Schema24.ComMicrosoftEdgemac:
                    JsonSerializer.Serialize(writer, "com.microsoft.edgemac", options);
                    return;
                case Schema24.ComOperasoftwareOpera:
                    JsonSerializer.Serialize(writer, "com.operasoftware.Opera", options);
                    return;
                case Schema24.ComVivaldiVivaldi:
                    JsonSerializer.Serialize(writer, "com.vivaldi.Vivaldi", options);
                    return;
                case Schema24.CompanyThebrowserBrowser:
                    JsonSerializer.Serialize(writer, "company.thebrowser.Browser", options);
                    return;
                case Schema24.FirefoxExe:
                    JsonSerializer.Serialize(writer, "firefox.exe", options);
                    return;
                case Schema24.MsedgeExe:
                    JsonSerializer.Serialize(writer, "msedge.exe", options);
                    return;
                case Schema24.OrgChromiumChromium:
                    JsonSerializer.Serialize(writer, "org.chromium.Chromium", options);
                    return;
            }
            throw new Exception("Cannot marshal type Schema24");
        }

        /// <summary>
        /// The converter holds no instance state, so this single instance can be shared across all
        /// calls.
        /// </summary>
        public static readonly Schema24Converter Singleton = new Schema24Converter();
    }

    internal class ConfigurationConverter : JsonConverter<Configuration>
    {
        public override bool CanConvert(Type t) => t == typeof(Configuration);

        public override Configuration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only lowercase is accepted: "uia" maps to the member Uia, while "UIA" or "Manual"
            // throws.
            switch (reader.GetString())
            {
                case "automatic":
                    return Configuration.Automatic;
                case "manual":
                    return Configuration.Manual;
                case "uia":
                    return Configuration.Uia;
            }
            throw new Exception("Cannot unmarshal type Configuration");
        }

        public override void Write(Utf8JsonWriter writer, Configuration value, JsonSerializerOptions options)
        {
            // Writes the lowercase forms that Read accepts, so output read back gives the same
            // member.
            switch (value)
            {
                case Configuration.Automatic:
                    JsonSerializer.Serialize(writer, "automatic", options);
                    return;
                case Configuration.Manual:
                    JsonSerializer.Serialize(writer, "manual", options);
                    return;
                case Configuration.Uia:
                    JsonSerializer.Serialize(writer, "uia", options);
                    return;
            }
            throw new Exception("Cannot marshal type Configuration");
        }

        public static readonly ConfigurationConverter Singleton = new ConfigurationConverter();
    }

    internal class BrowserStatusConverter : JsonConverter<BrowserStatus>
    {
        public override bool CanConvert(Type t) => t == typeof(BrowserStatus);

        public override BrowserStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Wire names are camelCase: "browserSettingMissing" maps to BrowserSettingMissing, and
            // a PascalCase string such as "NotAllowed" throws. "unknown" is an accepted value and
            // returns BrowserStatus.Unknown; an unrecognised string throws instead.
            switch (reader.GetString())
            {
                case "allowed":
                    return BrowserStatus.Allowed;
                case "browserSettingMissing":
                    return BrowserStatus.BrowserSettingMissing;
                case "noOpenPage":
                    return BrowserStatus.NoOpenPage;
                case "notAllowed":
                    return BrowserStatus.NotAllowed;
                case "unknown":
                    return BrowserStatus.Unknown;
            }
            throw new Exception("Cannot unmarshal type BrowserStatus");
        }

        public override void Write(Utf8JsonWriter writer, BrowserStatus value, JsonSerializerOptions options)
        {
            // Emits camelCase text matching the Read cases, so each of the five members
            // round-trips.
            switch (value)
            {
                case BrowserStatus.Allowed:
                    JsonSerializer.Serialize(writer, "allowed", options);
                    return;
                case BrowserStatus.BrowserSettingMissing:
                    JsonSerializer.Serialize(writer, "browserSettingMissing", options);
                    return;
                case BrowserStatus.NoOpenPage:
                    JsonSerializer.Serialize(writer, "noOpenPage", options);
                    return;
                case BrowserStatus.NotAllowed:
                    JsonSerializer.Serialize(writer, "notAllowed", options);
                    return;
                case BrowserStatus.Unknown:
                    JsonSerializer.Serialize(writer, "unknown", options);
                    return;
            }
            throw new Exception("Cannot marshal type BrowserStatus");
        }

        public static readonly BrowserStatusConverter Singleton = new BrowserStatusConverter();
    }

    internal class CaptureFailureConverter : JsonConverter<CaptureFailure>
    {
        public override bool CanConvert(Type t) => t == typeof(CaptureFailure);

        public override CaptureFailure Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Wire names are upper snake case: "DEVICE_DISCONNECTED" maps to DeviceDisconnected,
            // while "device_disconnected" or "DeviceDisconnected" throws.
            switch (reader.GetString())
            {
                case "CAPTURE_FAILED":
                    return CaptureFailure.CaptureFailed;
                case "DEVICE_DISCONNECTED":
                    return CaptureFailure.DeviceDisconnected;
                case "MAIN_UNAVAILABLE":
                    return CaptureFailure.MainUnavailable;
            }
            throw new Exception("Cannot unmarshal type CaptureFailure");
        }

        public override void Write(Utf8JsonWriter writer, CaptureFailure value, JsonSerializerOptions options)
        {
            // Writes upper snake case so the output can be read back by Read above. Any value
            // without a case, including an undefined numeric one, reaches the throw.
            switch (value)
            {
                case CaptureFailure.CaptureFailed:
                    JsonSerializer.Serialize(writer, "CAPTURE_FAILED", options);
                    return;
                case CaptureFailure.DeviceDisconnected:
                    JsonSerializer.Serialize(writer, "DEVICE_DISCONNECTED", options);
                    return;
                case CaptureFailure.MainUnavailable:
                    JsonSerializer.Serialize(writer, "MAIN_UNAVAILABLE", options);
                    return;
            }
            throw new Exception("Cannot marshal type CaptureFailure");
        }

        public static readonly CaptureFailureConverter Singleton = new CaptureFailureConverter();
    }
}
