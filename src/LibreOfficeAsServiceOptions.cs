using Microsoft.Extensions.Configuration;
using QuaraNo.Common;
using QuaraNo.Common.Configuration;

namespace QuaraNo.Cms.LibreOffice;

/// <summary>LibreOfficeAsService specific settings.</summary>
public class LibreOfficeAsServiceOptions : SettingsHelperBase, ILibreOfficeAsServiceOptions
{
    /// <summary>Section name in a settings file.</summary>
    public const string SectionName = "libreoffice";

    /// <summary>Local path in the container/service.</summary>
    [ConfigurationSetting("libreoffice_local_path")]
    public string? LibreOfficeLocalPath { get; set; } = "/files";

    /// <summary>Shared path on the host.</summary>
    [ConfigurationSetting("libreoffice_shared_path")]
    public string? LibreOfficeSharedPath { get; set; }

    /// <summary>Libre Office service hostname.</summary>
    [ConfigurationSetting("service_hostname")]
    public string? ServiceHostname { get; set; } = "127.0.0.1";

    /// <summary>Libre Office service port.</summary>
    [ConfigurationSetting("service_port")]
    public int? ServicePort { get; set; } = 5001;

    /// <summary>Empty setting constructor.</summary>
    public LibreOfficeAsServiceOptions() { }

    /// <summary>Constructor with default configuration section.</summary>
    /// <param name="configuration">Configuration</param>
    public LibreOfficeAsServiceOptions(IConfiguration configuration)
        : base(SectionName, configuration) { }
}
