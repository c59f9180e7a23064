/*
 * Sends documents to an external LibreOffice conversion service over HTTP, passing files through a
 * folder both sides can reach rather than in the request body. Each call makes a fresh GUID-named
 * work folder under the shared path and copies the inputs there under fixed names. It then calls
 * the service with paths to the same files built from the local path, checks its reply and wraps
 * the PDF the service wrote as a temporary-file activity. The overloads without options use the
 * Options field set at construction, and every call removes its work folder whether it succeeds or
 * fails.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using QuaraNo.Common;
using QuaraNo.Common.IO;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Common.Uri;

namespace QuaraNo.Cms.LibreOffice;

/// <summary>LibreOffice as service command.</summary>
/// <param name="options">LibreOffice as service options</param>
/// <param name="logger">Logger</param>
public class LibreOfficeAsService(
    ILibreOfficeAsServiceOptions options,
    ILogger<LibreOfficeAsService> logger)
{
    /// <summary>LibreOffice as service specific settings.</summary>
    public readonly ILibreOfficeAsServiceOptions Options = options;

    /// <summary>Cms logger.</summary>
    public readonly ILogger<LibreOfficeAsService> Logger = logger;

    /// <summary>Convert file to pdf.</summary>
    /// <param name="requestContext">Current request context</param>
    /// <param name="source">Uploaded source file</param>
    /// <returns>Activity with generated pdf file</returns>
    /// <exception cref="Exception">When something went wrong</exception>
    public TempFileInfoActivity ConvertToPdf(
        CmsRequestContext requestContext,
        TemporaryFile source)
        => ConvertToPdf(requestContext, Options, source);

    /// <summary>Convert file to pdf.</summary>
    /// <param name="requestContext">Current request context</param>
    /// <param name="options">LibreOffice as service options</param>
    /// <param name="source">Uploaded source file</param>
    /// <returns>Activity with generated pdf file</returns>
    /// <exception cref="Exception">When something went wrong</exception>
    public TempFileInfoActivity ConvertToPdf(
        CmsRequestContext requestContext,
        ILibreOfficeAsServiceOptions options,
        TemporaryFile source)
    {
        // A new GUID per call gives each conversion its own subfolder, so concurrent requests
        // using one shared folder never see each other's files.
        var id = Guid.NewGuid().ToString();
        var directory = PathHelpers.Normalize(options.LibreOfficeSharedPath, id);
        // The check and the folder creation come before the try block, so a missing shared path
        // throws without the finally block trying to delete a folder that was never made.
        if (!PathHelpers.DirectoryExists(options.LibreOfficeSharedPath))
        {
            throw new Exception("Shared directory does not exist");
        }
        Directory.CreateDirectory(directory);
        try
        {
            // In order not to mess up directory
            var sourceName = $"source{Path.GetExtension(source.Filename)}";
            // Only the upload's extension is kept, e.g. "report.docx" becomes "source.docx", and
            // an upload with no extension becomes just "source".
            var sourceFilename = PathHelpers.Normalize(
                directory,
                sourceName);
            // The copy uses the file already attached to the upload when there is one, otherwise
            // it resolves the file through the request context; overwrite is allowed, though the
            // folder is new.
            Logger?.LogInformation($"Copy source file to {sourceFilename}");
            (source.File ?? source.GetFileInfo(requestContext))!.CopyTo(
                sourceFilename,
                true);
            // The service is told to write to this fixed name, and the code later reads it back
            // from the host side of the same folder.
            var targetName = "output.pdf";
            var targetFilename = PathHelpers.Normalize(directory, targetName);
            Logger?.LogInformation($"Output file set to {targetFilename}");
            // Without a configured port, the builder keeps the default HTTP port of the URL.
            var uri = new UriBuilder($"http://{options.ServiceHostname}/api/convert");
            if (options.ServicePort is not null)
            {
                uri.Port = options.ServicePort.Value;
                uri.FixDefaultPort();
            }
            // The query carries paths built from LibreOfficeLocalPath, not the shared path, with
            // the same id and file names, so the service reaches the files written above through
            // its own view of the folder.
            uri.Query = new Dictionary<string,string>
                {
                    { "source", PathHelpers.Normalize(options.LibreOfficeLocalPath, id, sourceName) },
                    { "output", PathHelpers.Normalize(options.LibreOfficeLocalPath, id, targetName) },
                }.AsUriQuery();
            Logger?.LogInformation("Convert service call at " + uri.Uri.ToString());
            // HTTP call
            var result = uri.Uri.Get<VerboseResponseResult<string>>();
            // A failed reply throws the service's error text, or a generic message when the
            // service gave none.
            if (!result.Succes)
            {
                throw new Exception(result.Error ?? "Unknown error occured");
            }
            // A successful reply is not enough on its own: if output.pdf is missing from the
            // folder, the call still fails.
            var targetFile = new FileInfo(targetFilename);
            if (!targetFile.Exists)
            {
                throw new Exception("Outputfile does not exist");
            }
            // The activity is created before the finally block deletes the work folder and the
            // output.pdf in it; the result is always named "output.pdf".
            var output = requestContext.GetService<CmsTemporaryFileService>().CreateTemporaryFileActivity(
                requestContext,
                targetFile,
                Application.PDF,
                "output.pdf");
            Logger?.LogInformation($"Temporary file created: {output.TemporaryFile.FullName}");
            return output;
        }
        catch (Exception ex)
        {
            // Logs the error, then uses a bare throw so callers get the original exception and
            // stack trace.
            Logger?.LogError(ex, ex.Message);
            throw;
        }
        finally
        {
            // The recursive delete removes the inputs and the output on every path out of the try
            // block, including errors.
            Directory.Delete(directory, true);
        }
    }

    /// <summary>Create a delta file. Only changes from source to compare are saved.</summary>
    /// <param name="requestContext">Current request context</param>
    /// <param name="source">Uploaded source file</param>
    /// <param name="compare">Uploaded compare file</param>
    /// <returns>Activity with generated pdf file</returns>
    /// <exception cref="Exception">When something went wrong</exception>
    public TempFileInfoActivity CreateCompareFile(
        CmsRequestContext requestContext,
        TemporaryFile source,
        TemporaryFile compare)
        => CreateCompareFile(requestContext, Options, source, compare);

    /// <summary>Create a delta file. Only changes from source to compare are saved.</summary>
    /// <param name="requestContext">Current request context</param>
    /// <param name="options">LibreOffice as service options</param>
    /// <param name="source">Uploaded source file</param>
    /// <param name="compare">Uploaded compare file</param>
    /// <returns>Activity with generated pdf file</returns>
    /// <exception cref="Exception">When something went wrong</exception>
    public TempFileInfoActivity CreateCompareFile(
        CmsRequestContext requestContext,
        ILibreOfficeAsServiceOptions options,
        TemporaryFile source,
        TemporaryFile compare)
    {
        var id = Guid.NewGuid().ToString();
        var directory = PathHelpers.Normalize(options.LibreOfficeSharedPath, id);
        if (!PathHelpers.DirectoryExists(options.LibreOfficeSharedPath))
        {
            throw new Exception("Shared directory does not exist");
        }
        Directory.CreateDirectory(directory);
        try
        {
            // In order not to mess up directory
            var sourceName = $"source{Path.GetExtension(source.Filename)}";
            var sourceFilename = PathHelpers.Normalize(
                directory,
                sourceName);
            Logger?.LogInformation($"Copy source file to {sourceFilename}");
            // Unlike ConvertToPdf, both inputs are always resolved through GetFileInfo and copied
            // without overwrite, which works because the folder is new.
            File.Copy(source.GetFileInfo(requestContext).FullName, sourceFilename);
            // The different prefixes keep the two inputs apart when both uploads share an
            // extension, e.g. "a.odt" and "b.odt" become "source.odt" and "compare.odt".
            var compareName = $"compare{Path.GetExtension(compare.Filename)}";
            var compareFilename = PathHelpers.Normalize(
                directory,
                compareName);
            Logger?.LogInformation($"Copy compare file to {compareFilename}");
            File.Copy(compare.GetFileInfo(requestContext).FullName, compareFilename);
            var targetName = "output.pdf";
            var targetFilename = PathHelpers.Normalize(directory, targetName);
            Logger?.LogInformation($"Output file set to {targetFilename}");
            var uri = new UriBuilder($"http://{options.ServiceHostname}/api/compare");
            if (options.ServicePort is not null)
            {
                uri.Port = options.ServicePort.Value;
                uri.FixDefaultPort();
            }
            // Uses the same path scheme as ConvertToPdf, with a third compare entry for the second
            // file.
            uri.Query = new Dictionary<string,string>
                {
                    { "source", PathHelpers.Normalize(options.LibreOfficeLocalPath, id, sourceName) },
                    { "compare", PathHelpers.Normalize(options.LibreOfficeLocalPath, id, compareName) },
                    { "output", PathHelpers.Normalize(options.LibreOfficeLocalPath, id, targetName) },
                }.AsUriQuery();
            Logger?.LogInformation("Calling service at " + uri.Uri.ToString());
            // HTTP call
            var result = uri.Uri.Get<VerboseResponseResult<string>>();
            if (!result.Succes)
            {
                throw new Exception(result.Error ?? "Unknown error occured");
            }
            var targetFile = new FileInfo(targetFilename);
            if (!targetFile.Exists)
            {
                throw new Exception("Outputfile does not exist");
            }
            // The result is named after the source upload, e.g. "report.docx" gives
            // "report-delta.pdf".
            return requestContext.GetService<CmsTemporaryFileService>().CreateTemporaryFileActivity(
                requestContext,
                targetFile,
                Application.PDF,
                Path.GetFileNameWithoutExtension(source.Filename) + "-delta.pdf");
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, ex.Message);
            throw;
        }
        finally
        {
            // This also runs when a copy fails partway, so whatever was written to the folder is
            // removed.
            Directory.Delete(directory, true);
        }
    }
}
