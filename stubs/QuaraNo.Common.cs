// Stand-in for the CMS's QuaraNo.Common types that this library uses: only the members it calls.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using QuaraNo.Common.Configuration;

namespace QuaraNo.Common.Configuration
{
    /// <summary>Names the key of a setting in its section.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationSettingAttribute(string name) : Attribute
    {
        /// <summary>Key of the setting.</summary>
        public string Name { get; } = name;
    }
}

namespace QuaraNo.Common
{
    /// <summary>Settings read from one configuration section.</summary>
    public abstract class SettingsHelperBase
    {
        /// <summary>Settings with their defaults.</summary>
        protected SettingsHelperBase() { }

        /// <summary>Sets each marked property whose key has a value in the section.</summary>
        protected SettingsHelperBase(string sectionName, IConfiguration configuration)
        {
            var section = configuration.GetSection(sectionName);
            foreach (var property in GetType().GetProperties())
            {
                var key = property.GetCustomAttribute<ConfigurationSettingAttribute>()?.Name;
                if (key is not null && section[key] is { } value)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(this, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}

namespace QuaraNo.Common.IO
{
    /// <summary>Path helpers.</summary>
    public static class PathHelpers
    {
        /// <summary>Joins the parts that are not empty with '/' and folds repeated separators.</summary>
        public static string Normalize(params string?[] parts)
            => Regex.Replace(string.Join('/', parts.Where(p => !string.IsNullOrEmpty(p))).Replace('\\', '/'), "/+", "/");

        /// <summary>Whether the folder exists.</summary>
        public static bool DirectoryExists(string? path) => Directory.Exists(path);
    }
}

namespace QuaraNo.Common.Mimetypes
{
    /// <summary>Mimetypes of the application type.</summary>
    public static class Application
    {
        /// <summary>PDF document.</summary>
        public const string PDF = "application/pdf";
    }
}

namespace QuaraNo.Common.Uri
{
    /// <summary>Uri extensions.</summary>
    public static class UriExtensions
    {
        private static readonly HttpClient Client = new();

        /// <summary>Leaves out the port when it is the scheme's default.</summary>
        public static void FixDefaultPort(this UriBuilder uri)
        {
            if ((uri.Scheme, uri.Port) is ("http", 80) or ("https", 443))
            {
                uri.Port = -1;
            }
        }

        /// <summary>Escaped key=value pairs joined with '&amp;'.</summary>
        public static string AsUriQuery(this IDictionary<string, string> query)
            => string.Join('&', query.Select(p => $"{System.Uri.EscapeDataString(p.Key)}={System.Uri.EscapeDataString(p.Value)}"));

        /// <summary>HTTP GET whose JSON body, whatever the status, is read into T.</summary>
        public static T Get<T>(this System.Uri uri)
        {
            using var response = Client.Send(new HttpRequestMessage(HttpMethod.Get, uri));
            return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), JsonSerializerOptions.Web)!;
        }
    }
}
