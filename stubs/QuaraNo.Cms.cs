// Stand-in for the CMS's QuaraNo.Cms types that this library uses: only the members it calls.
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Common;

namespace QuaraNo.Cms.Activities
{
    /// <summary>A temporary file handed back for download under its mimetype and name.</summary>
    public record TempFileInfoActivity(FileInfo TemporaryFile, string Mimetype, string Filename);
}

namespace QuaraNo.Cms.Controllers
{
    /// <summary>A service's JSON answer.</summary>
    public record VerboseResponseResult<T>(bool Succes, string? Error);

    /// <summary>An uploaded file held in temporary storage, known on disk or by its id there.</summary>
    public record TemporaryFile(string? Filename, FileInfo? File = null, string? Id = null)
    {
        /// <summary>The file on disk.</summary>
        public FileInfo GetFileInfo(CmsRequestContext requestContext)
            => File ?? new FileInfo(Path.Combine(requestContext.GetService<CmsTemporaryFileService>().Directory.FullName, Id!));
    }
}

namespace QuaraNo.Cms.Common
{
    /// <summary>Context of the current request, serving its services.</summary>
    public class CmsRequestContext(IServiceProvider services)
    {
        /// <summary>The registered T; throws when none is.</summary>
        public T GetService<T>() where T : notnull => services.GetRequiredService<T>();
    }

    /// <summary>Holds temporary files in one folder.</summary>
    public class CmsTemporaryFileService(string directory)
    {
        /// <summary>The folder of the temporary files.</summary>
        public DirectoryInfo Directory { get; } = System.IO.Directory.CreateDirectory(directory);

        /// <summary>Copies the file into the folder under a new name and returns its activity.</summary>
        public TempFileInfoActivity CreateTemporaryFileActivity(
            CmsRequestContext requestContext,
            FileInfo file,
            string mimetype,
            string filename)
            => new(file.CopyTo(Path.Combine(Directory.FullName, Guid.NewGuid().ToString())), mimetype, filename);
    }
}
