namespace QuaraNo.Cms.LibreOffice;

/// <summary>LibreOfficeAsService specific settings.</summary>
public interface ILibreOfficeAsServiceOptions
{
    /// <summary>Local path in the container/service.</summary>
    string? LibreOfficeLocalPath { get; }

    /// <summary>Shared path on the host.</summary>
    string? LibreOfficeSharedPath { get; }

    /// <summary>Libre Office service hostname.</summary>
    string? ServiceHostname { get; }

    /// <summary>Libre Office service port.</summary>
    int? ServicePort { get; }
}
